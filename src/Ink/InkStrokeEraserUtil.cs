/*
 * Erases ink strokes along an eraser path in several steps. Center points along the path are
 * produced and buffered by BuildCenterPath and AppendEraserSegmentToBuffer, then thinned by
 * MergeDenseEraserPath. EraseAlongPath builds a uniform spatial grid from every stroke's padded
 * bounds and uses it to pick candidate strokes near the path. For each candidate, a circle or
 * rotated-rectangle test marks which stylus points are hit, and the runs of unhit points replace
 * the stroke at the same index. SplitLongInkStrokes separately halves over-long strokes in place.
 * Nothing is kept between calls, because every method is static and the grid is rebuilt on each
 * erase.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>路徑離散為中心點，並沿路徑擦除筆劃的工具。</summary>
public static class InkStrokeEraserUtil
{
    /// <summary>游標移動後，至少此距再對畫布跑一輪橡皮判斷（降低 IsInkAt 與整張擦除頻率）。</summary>
    public const int EraseApplyThrottle = 8;

    /// <summary>筆劃 AABB 空間網格邊長（DIP）。</summary>
    public const double SpatialGridCellSize = 250;

    public const int LongStrokeSplitPointThreshold = 360;

    /// <summary>
    /// 與實際橡皮直徑聯動的內插步長。
    /// </summary>
    public static double MergeDenseEraserPathMinDistance(double eraserRadiusPx) =>
        Math.Max(1.0, eraserRadiusPx * 0.22);

    /// <summary>粗篩離散中心間距；須為「可辨識的最短重繪步 × 拇指」的折衷。</summary>
    public static double PathStepFromEraserRadius(double radiusPx) =>
        // 步長（DIP）：步距↓則 IsInkAt 次數↑；步距↑則可能相鄰中心 > 2r（漏檢、間隙）。
        Math.Clamp(radiusPx * 0.38, 4.0, 22.0);

    /// <summary>
    /// Returns n+1 evenly spaced points that include both endpoints, so that no gap between
    /// neighbours exceeds maxStepPx. For example, from (0,0) to (10,0) with a step of 4 gives n=3
    /// and points at x = 0, 3.33, 6.67 and 10.
    /// </summary>
    public static List<Point> BuildCenterPath(Point from, Point to, double maxStepPx)
    {
        var list = new List<Point>();
        var dx = to.X - from.X;
        var dy = to.Y - from.Y;
        var d = Math.Sqrt(dx * dx + dy * dy);
        // A move shorter than half a DIP collapses to the single end point instead of a duplicated
        // pair.
        if (d < 0.5)
        {
            list.Add(to);
            return list;
        }

        // n is at least 1, so any longer move yields at least the two endpoints.
        var n = Math.Max(1, (int)Math.Ceiling(d / maxStepPx));
        for (var i = 0; i <= n; i++)
        {
            var t = i / (double)n;
            list.Add(new Point(from.X + dx * t, from.Y + dy * t));
        }

        return list;
    }

    /// <summary>路徑中心加半徑緩衝的軸對齊框；無效時 <see cref="Rect.Empty"/>。</summary>
    public static Rect GetEraserPathBounds(IReadOnlyList<Point>? path, double eraserRadiusPx)
    {
        // Rect.Empty is what EraseAlongPath checks in order to abandon the erase.
        if (path == null || path.Count == 0)
        {
            return Rect.Empty;
        }

        // The extreme seeds ensure that the first point sets all four edges.
        double left = double.MaxValue, top = double.MaxValue;
        double right = double.MinValue, bottom = double.MinValue;
        foreach (var p in path)
        {
            left = Math.Min(left, p.X - eraserRadiusPx);
            top = Math.Min(top, p.Y - eraserRadiusPx);
            right = Math.Max(right, p.X + eraserRadiusPx);
            bottom = Math.Max(bottom, p.Y + eraserRadiusPx);
        }

        return new Rect(left, top, right - left, bottom - top);
    }

    /// <summary>筆劃 AABB 外擴半寬，加少量 2px 緩衝，與 StrokeHalfExtent(stroke) 一致。</summary>
    public static Rect GetExpandedStrokeBounds(Stroke stroke)
    {
        var outBound = stroke.GetBounds();
        // The bounds are padded by half the rendered tip plus 2 DIP, so a stroke whose centerline
        // lies just outside the eraser still counts when its painted width reaches it.
        var inset = StrokeHalfExtent(stroke) + 2.0;
        return new Rect(
            outBound.X - inset,
            outBound.Y - inset,
            outBound.Width + inset * 2,
            outBound.Height + inset * 2);
    }

    /// <summary>
    /// Half of the larger rendered tip dimension: a 6×2 tip gives 3. It is 0 when the stroke has no
    /// drawing attributes, so the hit tests then use the centerline only.
    /// </summary>
    private static double StrokeHalfExtent(Stroke stroke)
    {
        var da0 = stroke.DrawingAttributes;
        if (da0 == null)
        {
            return 0.0;
        }
        InkPenDrawingAttributes.GetRenderedTipSize(da0, out var wSize, out var hSize);

        return Math.Max(wSize, hSize) * 0.5;
    }

    /// <summary>
    /// Fills the grid and the per-stroke bounds cache in one pass, so EraseAlongPath can reuse each
    /// padded rectangle without recomputing it.
    /// </summary>
    private static Dictionary<long, List<Stroke>> BuildSpatialGridWithBounds(
        StrokeCollection strokes,
        out Dictionary<Stroke, Rect> strokeBoundsCache)
    {
        var grid = new Dictionary<long, List<Stroke>>();
        strokeBoundsCache = new Dictionary<Stroke, Rect>(strokes.Count);
        foreach (Stroke stroke in strokes)
        {
            var b = GetExpandedStrokeBounds(stroke);
            strokeBoundsCache[stroke] = b;
            AddStrokeToSpatialGrid(grid, stroke, b);
        }

        return grid;
    }

    /// <summary>
    /// Packs cy into the high 32 bits and cx's raw bits into the low 32. The uint cast stops a
    /// negative cx from sign-extending over cy; for example, cx=-1 and cy=0 gives
    /// 0x00000000FFFFFFFF.
    /// </summary>
    private static long GridKey(int cx, int cy) => ((long)cy << 32) | (uint)cx;

    /// <summary>
    /// Registers the stroke in every cell that its rectangle touches. For example, left -10 and
    /// right 260 with 250-DIP cells gives columns -1 through 1, so a large stroke sits in many
    /// buckets.
    /// </summary>
    private static void AddStrokeToSpatialGrid(Dictionary<long, List<Stroke>> grid, Stroke stroke, Rect b)
    {
        var s = SpatialGridCellSize;
        var gx0 = (int)Math.Floor(b.Left / s);
        var gy0 = (int)Math.Floor(b.Top / s);
        var gx1 = (int)Math.Floor(b.Right / s);
        var gy1 = (int)Math.Floor(b.Bottom / s);
        for (var gy = gy0; gy <= gy1; gy++)
        {
            for (var gx = gx0; gx <= gx1; gx++)
            {
                var k = GridKey(gx, gy);
                if (!grid.TryGetValue(k, out var bucket))
                {
                    bucket = new List<Stroke>(4);
                    grid[k] = bucket;
                }

                bucket.Add(stroke);
            }
        }
    }

    /// <summary>
    /// Unions the buckets of every cell that the query rectangle touches. The HashSet drops strokes
    /// that appear in several cells. Sharing a cell does not prove that the rectangles overlap,
    /// which is why EraseAlongPath tests IntersectsWith again.
    /// </summary>
    private static void QueryStrokesOverlappingRect(
        Dictionary<long, List<Stroke>> grid,
        Rect query,
        out HashSet<Stroke> result)
    {
        result = new HashSet<Stroke>();
        var s = SpatialGridCellSize;
        var gx0 = (int)Math.Floor(query.Left / s);
        var gy0 = (int)Math.Floor(query.Top / s);
        var gx1 = (int)Math.Floor(query.Right / s);
        var gy1 = (int)Math.Floor(query.Bottom / s);
        for (var gy = gy0; gy <= gy1; gy++)
        {
            for (var gx = gx0; gx <= gx1; gx++)
            {
                var k = GridKey(gx, gy);
                if (!grid.TryGetValue(k, out var bucket))
                {
                    continue;
                }
                foreach (var st in bucket)
                {
                    result.Add(st);
                }
            }
        }
    }

    /// <summary>合併過密的中心點，保留首尾兩點。</summary>
    public static List<Point> MergeDenseEraserPath(IReadOnlyList<Point>? path, double minDistancePx)
    {
        // Keeps the first point and each interior point that lies at least minDistancePx from the
        // last kept point, then appends the end unless it nearly coincides with the last kept
        // point. For example, x = 0, 1, 2, 5 with a minimum of 2 becomes 0, 2, 5.
        if (path == null || path.Count == 0)
        {
            return new List<Point>();
        }

        if (path.Count == 1)
        {
            return new List<Point> { path[0] };
        }

        // Squared distances are compared, so no square root is needed.
        var minSq = minDistancePx * minDistancePx;
        var result = new List<Point>(path.Count) { path[0] };
        for (var i = 1; i < path.Count - 1; i++)
        {
            var cur = path[i];
            var last = result[result.Count - 1];
            var ddx = cur.X - last.X;
            var ddy = cur.Y - last.Y;
            if (ddx * ddx + ddy * ddy >= minSq)
            {
                result.Add(cur);
            }
        }

        var end = path[path.Count - 1];
        var e = result[result.Count - 1];
        var tx = end.X - e.X;
        var ty = end.Y - e.Y;
        // The end point is kept even when it is closer than minDistancePx, so the path still
        // reaches the cursor. Only an effectively identical point is dropped.
        if (tx * tx + ty * ty > 1e-6)
        {
            result.Add(end);
        }

        return result;
    }

    /// <summary>將超過點數上限的筆劃從中點反覆二分，直到每段不超過上限。</summary>
    public static IReadOnlyList<(Stroke Source, Stroke Head, Stroke Tail)> SplitLongInkStrokes(
        StrokeCollection? strokes,
        int maxPointsPerStroke,
        IReadOnlySet<Stroke>? neverSplit = null,
        IReadOnlyCollection<Stroke>? onlyTheseCandidates = null)
    {
        // Mutates the collection in place. Each split replaces a stroke with head and tail at the
        // same index, and a (source, head, tail) entry is recorded for every split, including the
        // splits of intermediate pieces.
        var result = new List<(Stroke Source, Stroke Head, Stroke Tail)>();
        if (strokes is null || strokes.Count == 0)
        {
            return result;
        }

        // A HashSet passed by the caller is used as is, so the Remove and Add calls below update
        // the caller's set itself.
        var onlySet =
            onlyTheseCandidates == null
                ? null
                : onlyTheseCandidates as HashSet<Stroke> ?? new HashSet<Stroke>(onlyTheseCandidates);

        for (var i = 0; i < strokes.Count; i++)
        {
            var stroke = strokes[i];
            if (onlySet is not null && !onlySet.Contains(stroke))
            {
                continue;
            }

            if (neverSplit != null && neverSplit.Contains(stroke))
            {
                continue;
            }

            var sp = stroke.StylusPoints;
            var n = sp.Count;
            if (n <= maxPointsPerStroke)
            {
                continue;
            }

            // With n of 3 or more, k lies in 1..n-2. The guard skips the degenerate cases that
            // appear when maxPointsPerStroke is below 2.
            var k = n / 2;
            if (k is < 1 || k >= n - 1)
            {
                continue;
            }

            // A single cloned attribute object is shared by both halves.
            var da = stroke.DrawingAttributes.Clone();
            var desc = stroke.StylusPoints.Description;
            var part1 = new StylusPointCollection(desc);
            // The middle point k goes into both halves, so they still join without a gap. For
            // example, n=9 gives k=4, a head of points 0–4 and a tail of points 4–8.
            for (var j = 0; j <= k; j++)
            {
                part1.Add(stroke.StylusPoints[j]);
            }
            var part2 = new StylusPointCollection(desc);
            for (var j = k; j < n; j++)
            {
                part2.Add(stroke.StylusPoints[j]);
            }
            // The tail is inserted before the head at the same index, which leaves the order head
            // then tail where the source was.
            strokes.RemoveAt(i);
            var hNew = GlassInkStroke.Piece(stroke, part1, da);
            var tNew = GlassInkStroke.Piece(stroke, part2, da);
            strokes.Insert(i, tNew);
            strokes.Insert(i, hNew);
            result.Add((stroke, hNew, tNew));
            if (onlySet != null)
            {
                onlySet.Remove(stroke);
                onlySet.Add(hNew);
                onlySet.Add(tNew);
            }

            // Stepping back revisits index i, which now holds the head, so it is halved again
            // until it fits. The tail is then reached in turn.
            i--;
        }

        return result;
    }

    /// <summary>
    /// Returns null when no point is hit, and the caller then leaves the stroke alone. Otherwise it
    /// returns the surviving pieces, which may be an empty collection if everything was erased. The
    /// threshold adds the stroke's half-width to the eraser radius: with a radius of 10 and a 4-DIP
    /// tip, a point 12 DIP from a center is hit and one 12.1 DIP away is not.
    /// </summary>
    public static StrokeCollection? EraseStrokeCustom(
        Stroke stroke,
        IReadOnlyList<Point> eraserCenters,
        double eraserRadius)
    {
        var sp = stroke.StylusPoints;
        var pointCount = sp.Count;
        if (pointCount == 0)
        {
            return null;
        }

        var strokeHalfW = StrokeHalfExtent(stroke);
        var threshold = eraserRadius + strokeHalfW;
        var eraserThresholdSq = threshold * threshold;

        var pHit = new bool[pointCount];
        var anyHit = false;
        for (var i = 0; i < pointCount; i++)
        {
            var px = sp[i].X;
            var py = sp[i].Y;
            foreach (var ec in eraserCenters)
            {
                var dx = px - ec.X;
                var dy = py - ec.Y;
                if (dx * dx + dy * dy <= eraserThresholdSq)
                {
                    pHit[i] = true;
                    anyHit = true;
                    break;
                }
            }
        }

        // The second pass catches an eraser center that falls between two sparse points which both
        // survived the first pass. It marks both endpoints, so the crossed segment is dropped.
        // Because pHit changes during the loop, a point marked here makes the following segment
        // skip its test.
        for (var i = 0; i < pointCount - 1; i++)
        {
            if (pHit[i] || pHit[i + 1])
            {
                continue;
            }

            var p0 = new Point(sp[i].X, sp[i].Y);
            var p1 = new Point(sp[i + 1].X, sp[i + 1].Y);
            foreach (var ec in eraserCenters)
            {
                if (PointToSegmentDistanceSq(ec, p0, p1) > eraserThresholdSq)
                {
                    continue;
                }

                pHit[i] = true;
                pHit[i + 1] = true;
                anyHit = true;
                break;
            }
        }

        if (!anyHit)
        {
            return null;
        }

        // The cloned attributes are shared by every piece that is returned.
        var da = stroke.DrawingAttributes.Clone();
        return ExtractNonHitSegments(stroke, sp, da, pHit);
    }

    /// <summary>長方形筆形橡皮擦的擦除（沿用 Custom 的點／線段演算法）。</summary>
    public static StrokeCollection? EraseStrokeCustomRect(
        Stroke stroke,
        IReadOnlyList<Point> eraserCenters,
        double halfW,
        double halfH,
        double rotationDeg)
    {
        // Uses the same two passes as EraseStrokeCustom, but the circle is replaced by the rotated
        // rectangle, grown on each side by the stroke's half-extent.
        var sp = stroke.StylusPoints;
        var n = sp.Count;
        if (n == 0)
        {
            return null;
        }
        var strokeHalfW = StrokeHalfExtent(stroke);

        var pHit = new bool[n];
        var anyHit = false;
        for (var i = 0; i < n; i++)
        {
            var p = new Point(sp[i].X, sp[i].Y);
            foreach (var ec in eraserCenters)
            {
                if (IsPointInExpandedRotatedRect(p, ec, halfW, halfH, rotationDeg, strokeHalfW))
                {
                    pHit[i] = true;
                    anyHit = true;
                    break;
                }
            }
        }

        for (var i = 0; i < n - 1; i++)
        {
            if (pHit[i] || pHit[i + 1])
            {
                continue;
            }

            var p0 = new Point(sp[i].X, sp[i].Y);
            var p1 = new Point(sp[i + 1].X, sp[i + 1].Y);
            foreach (var ec in eraserCenters)
            {
                if (!SegmentIntersectsExpandedRect(p0, p1, ec, halfW, halfH, rotationDeg, strokeHalfW))
                {
                    continue;
                }

                pHit[i] = true;
                pHit[i + 1] = true;
                anyHit = true;
                break;
            }
        }

        if (!anyHit)
        {
            return null;
        }

        var da = stroke.DrawingAttributes.Clone();
        return ExtractNonHitSegments(stroke, sp, da, pHit);
    }

    /// <summary>
    /// Collects the maximal runs of unhit points as new pieces and discards runs of a single point.
    /// For example, the pattern unhit, unhit, hit, unhit, hit, unhit, unhit gives pieces [0,1] and
    /// [5,6], and [3] is dropped. If every point is hit, the result is empty.
    /// </summary>
    private static StrokeCollection ExtractNonHitSegments(
        Stroke source,
        StylusPointCollection sp,
        DrawingAttributes da,
        bool[] pointHit)
    {
        var result = new StrokeCollection();
        var desc = sp.Description;
        var count = sp.Count;
        StylusPointCollection? seg = null;
        for (var i = 0; i < count; i++)
        {
            if (!pointHit[i])
            {
                seg ??= new StylusPointCollection(desc);
                seg.Add(sp[i]);
                continue;
            }

            if (seg is { Count: >= 2 })
            {
                result.Add(GlassInkStroke.Piece(source, seg, da));
            }

            seg = null;
        }

        // A run still open at the end of the loop belongs to the stroke's tail and needs the same
        // two-point check.
        if (seg is { Count: >= 2 })
        {
            result.Add(GlassInkStroke.Piece(source, seg, da));
        }

        return result;
    }

    /// <summary>
    /// Projects p onto ab and clamps t to [0,1], so the result is the distance to the segment
    /// itself rather than to the infinite line. A segment with a squared length below 1e-10 is
    /// treated as the single point a.
    /// </summary>
    private static double PointToSegmentDistanceSq(Point p, Point a, Point b)
    {
        var vx = b.X - a.X;
        var vy = b.Y - a.Y;
        var lenSq = vx * vx + vy * vy;
        if (lenSq < 1e-10)
        {
            var dx = p.X - a.X;
            var dy = p.Y - a.Y;
            return dx * dx + dy * dy;
        }

        var t = Math.Clamp(((p.X - a.X) * vx + (p.Y - a.Y) * vy) / lenSq, 0.0, 1.0);
        var cx = a.X + t * vx;
        var cy = a.Y + t * vy;
        var ex = p.X - cx;
        var ey = p.Y - cy;
        return ex * ex + ey * ey;
    }

    /// <summary>
    /// Rotates the offset by -rotDeg into the rectangle's local axes and compares it with the
    /// half-sizes plus the expansion. The expansion is added to each axis, so the grown shape keeps
    /// square corners. For example, a rotation of 90 with dx=0 and dy=5 gives lx=5 and ly=0.
    /// </summary>
    private static bool IsPointInExpandedRotatedRect(
        Point p,
        Point center,
        double halfW,
        double halfH,
        double rotDeg,
        double expansion)
    {
        var rad = rotDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var dx = p.X - center.X;
        var dy = p.Y - center.Y;
        var lx = dx * cos + dy * sin;
        var ly = -dx * sin + dy * cos;
        return Math.Abs(lx) <= halfW + expansion && Math.Abs(ly) <= halfH + expansion;
    }

    /// <summary>
    /// Moves both endpoints into the rectangle's local frame. It returns true if either endpoint
    /// lies inside. Otherwise it clips the parametric segment a+t(b−a), t in [0,1], against the
    /// four edges of [-w,w]×[-h,h] in the Liang–Barsky manner, and a nonempty t interval means the
    /// segment crosses the rectangle.
    /// </summary>
    private static bool SegmentIntersectsExpandedRect(
        Point a,
        Point b,
        Point center,
        double halfW,
        double halfH,
        double rotDeg,
        double expansion)
    {
        var rad = rotDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var adx = a.X - center.X;
        var ady = a.Y - center.Y;
        var bdx = b.X - center.X;
        var bdy = b.Y - center.Y;
        var ax = adx * cos + ady * sin;
        var ay = -adx * sin + ady * cos;
        var bx = bdx * cos + bdy * sin;
        var by = -bdx * sin + bdy * cos;
        var w = halfW + expansion;
        var h = halfH + expansion;
        if (Math.Abs(ax) <= w && Math.Abs(ay) <= h)
        {
            return true;
        }

        if (Math.Abs(bx) <= w && Math.Abs(by) <= h)
        {
            return true;
        }

        var vx = bx - ax;
        var vy = by - ay;
        double t0 = 0, t1 = 1;
        if (!ClipLB(-vx, ax + w, ref t0, ref t1))
        {
            return false;
        }
        if (!ClipLB(vx, w - ax, ref t0, ref t1))
        {
            return false;
        }
        if (!ClipLB(-vy, ay + h, ref t0, ref t1))
        {
            return false;
        }

        return ClipLB(vy, h - ay, ref t0, ref t1);
    }

    /// <summary>
    /// Handles one edge, with the constraint p·t ≤ q. When p is near 0 the segment runs parallel to
    /// the edge, and it passes only if it is already on the inner side (q ≥ 0). A negative p means
    /// the segment is entering, so t0 is raised. A positive p means it is leaving, so t1 is
    /// lowered. The result is false once the interval would become empty.
    /// </summary>
    private static bool ClipLB(double p, double q, ref double t0, ref double t1)
    {
        if (Math.Abs(p) < 1e-10)
        {
            return q >= 0;
        }

        var r = q / p;
        if (p < 0)
        {
            if (r > t1)
            {
                return false;
            }
            if (r > t0)
            {
                t0 = r;
            }
        }
        else
        {
            if (r < t0)
            {
                return false;
            }
            if (r < t1)
            {
                t1 = r;
            }
        }

        return true;
    }

    /// <summary>以圓形橡皮沿路徑擦除；命中的筆劃以殘段在同位置 Insert+RemoveAt 替換。</summary>
    public static bool EraseAlongPath(StrokeCollection? strokes, IReadOnlyList<Point>? path, double eraserRadiusPx)
    {
        // Wraps the radius in a circular tip of diameter 2r, and the same radius serves both the
        // coarse search and the hit test.
        return EraseAlongPath(strokes, path, new EllipseStylusShape(eraserRadiusPx * 2, eraserRadiusPx * 2),
            eraserRadiusPx);
    }

    /// <param name="eraserTip">圓／長方筆形；其他形狀不處理。</param>
    /// <param name="coarseRadiusPx">圓底半徑（DIP），用於粗篩與圓形擦除判斷。</param>
    /// <param name="outNewSegments">
    /// 非 <c>null</c> 時，本次同位置 <c>Insert+RemoveAt</c> 產生的每筆殘段會 <c>Add</c> 進去。
    /// </param>
    public static bool EraseAlongPath(
        StrokeCollection? strokes,
        IReadOnlyList<Point>? path,
        StylusShape eraserTip,
        double coarseRadiusPx,
        List<Stroke>? outNewSegments = null,
        Func<Stroke, bool>? skipStroke = null)
    {
        // The thinned path is used both for the query bounds and as the centers in the per-stroke
        // hit tests. The grid is rebuilt from every stroke on each call.
        if (strokes is null || path is null || path.Count == 0 || strokes.Count == 0)
        {
            return false;
        }

        var minMerge = MergeDenseEraserPathMinDistance(coarseRadiusPx);
        var denseForCoarse = MergeDenseEraserPath(path, minMerge);
        if (denseForCoarse.Count == 0)
        {
            return false;
        }

        var queryBounds = GetEraserPathBounds(denseForCoarse, coarseRadiusPx);
        if (queryBounds.IsEmpty)
        {
            return false;
        }

        var spatialGrid = BuildSpatialGridWithBounds(strokes, out var boundsCache);
        QueryStrokesOverlappingRect(spatialGrid, queryBounds, out var candidates);
        if (candidates.Count == 0)
        {
            return false;
        }

        // Candidates are gathered in collection order. Skipped strokes and strokes whose padded
        // rectangle misses the path bounds are filtered out here.
        var ordered = new List<(int Index, Stroke Stroke)>(Math.Min(candidates.Count, strokes.Count));
        for (var i = 0; i < strokes.Count; i++)
        {
            var stroke = strokes[i];
            if (skipStroke is not null && skipStroke(stroke))
            {
                continue;
            }

            if (!candidates.Contains(stroke))
            {
                continue;
            }

            if (!boundsCache.TryGetValue(stroke, out var cachedBounds))
            {
                cachedBounds = GetExpandedStrokeBounds(stroke);
            }

            if (!cachedBounds.IntersectsWith(queryBounds))
            {
                continue;
            }

            ordered.Add((i, stroke));
        }

        if (ordered.Count == 0)
        {
            return false;
        }

        // Strokes are processed from the highest index down, so replacing a stroke with zero or
        // more pieces never shifts strokes still waiting. For example, with hits at 2 and 5, index
        // 5 is handled first and index 2 keeps its position.
        ordered.Sort((a, b) => b.Index.CompareTo(a.Index));
        var anyChanged = false;
        foreach (var (index, stroke) in ordered)
        {
            // Skips an entry when its stroke is no longer at the recorded index.
            if (index >= strokes.Count || !ReferenceEquals(strokes[index], stroke))
            {
                continue;
            }

            StrokeCollection? newStrokes;
            // The circle test uses coarseRadiusPx rather than the ellipse's own size. The
            // rectangle test takes half of the tip's width and height plus its rotation. Any other
            // tip shape leaves the stroke unchanged.
            if (eraserTip is EllipseStylusShape)
            {
                newStrokes = EraseStrokeCustom(stroke, denseForCoarse, coarseRadiusPx);
            }
            else if (eraserTip is RectangleStylusShape r)
            {
                newStrokes = EraseStrokeCustomRect(stroke, denseForCoarse, r.Width / 2.0, r.Height / 2.0, r.Rotation);
            }
            else
            {
                continue;
            }

            // A null result means the stroke was not touched. An empty collection means it is
            // removed below and nothing is inserted.
            if (newStrokes is null)
            {
                continue;
            }

            strokes.RemoveAt(index);
            anyChanged = true;
            for (var j = 0; j < newStrokes.Count; j++)
            {
                // Pieces are inserted at index+j, so they keep their relative order and occupy the
                // original stroke's place.
                strokes.Insert(index + j, newStrokes[j]);
                outNewSegments?.Add(newStrokes[j]);
            }
        }

        return anyChanged;
    }

    /// <summary>將內插段附加到緩衝區，略過與前一點幾乎重合（距離小於 0.1）的點。</summary>
    public static void AppendEraserSegmentToBuffer(List<Point> buffer, IReadOnlyList<Point>? segment)
    {
        // Skips any point within 0.1 DIP (squared 0.01) of the last buffered point. This drops the
        // repeated join when a new segment starts where the previous one ended, such as (10,0)
        // following (10,0).
        if (segment is null || segment.Count == 0)
        {
            return;
        }

        for (var s = 0; s < segment.Count; s++)
        {
            var p = segment[s];
            if (buffer.Count > 0)
            {
                var last = buffer[buffer.Count - 1];
                var dx = p.X - last.X;
                var dy = p.Y - last.Y;
                if (dx * dx + dy * dy < 0.01)
                {
                    continue;
                }
            }

            buffer.Add(p);
        }
    }
}
