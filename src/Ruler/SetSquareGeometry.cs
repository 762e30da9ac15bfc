/*
 * Computes set-square geometry in a local frame and converts it to and from ink coordinates for
 * drawing and hit testing. The local frame puts right-angle vertex A at the origin, B on +X and C
 * on −Y, and LocalToInk rotates by AngleDeg and then translates by RightAngleInk. The leg lengths
 * are not the raw centimetre lengths. They add an origin clearance and an acute-corner clearance,
 * and the acute-corner part is found by fixed-point iteration. Every vertex query recomputes this
 * from the model, so results follow the model's current values without any cached state.
 */
using System.Diagnostics;
using System.Windows;

namespace CalmeFen.Ruler;

/// <summary>三角板局部几何与用户命中层（刻度/操作按钮独立无边框层）。</summary>
internal static class SetSquareGeometry
{
    public const int EdgeCount = 3;

    private static void ValidateEdgeIndex(int edgeIndex)
    {
        // The unsigned cast also sends negative indices into the same rejection, so −1 throws
        // instead of reaching the switch.
        if ((uint)edgeIndex >= EdgeCount)
            throw new ArgumentOutOfRangeException(nameof(edgeIndex), edgeIndex, "Set square edge index must be 0 (AB), 1 (AC), or 2 (BC).");
    }

    /// <param name="edgeIndex">0=AB, 1=AC, 2=BC</param>
    public static Point GetOppositeVertexLocal(int edgeIndex, Point a, Point b, Point c)
    {
        // Validation runs first, so the switch's discard arm can only be reached if EdgeCount and
        // the arms disagree.
        ValidateEdgeIndex(edgeIndex);
        return edgeIndex switch
        {
            0 => c,
            1 => b,
            2 => a,
            _ => throw new UnreachableException()
        };
    }

    public static void GetLocalVertices(SetSquareModel model, out Point a, out Point b, out Point c)
    {
        // 直角三角形应有直角，即 A 点角度为 90°
        double horiz = GetHorizDisplayLegDip(model);
        double vert = GetVertDisplayLegDip(model);
        a = new Point(0, 0);
        b = new Point(horiz, 0);
        c = new Point(0, -vert);
    }

    /// <summary>
    /// 原点处沿两条直角边的裁剪深度（DIP，恒等设计条带厚度，不随腿长缩放）。
    /// </summary>
    public static double GetOriginClearDip(double scale)
    {
        // The depth grows with the scale but not with the leg length.
        // SetSquareModel.ScaleBandDepthDip is 37.808, so scale 1.5 gives about 56.71 DIP.
        return SetSquareModel.ScaleBandDepthDip * scale;
    }

    /// <summary>
    /// 裁剪后角 B/C 的锐角内角设计值，与 <see cref="GetHorizDisplayLegDip"/> 的补偿一致，避免夹角被削掉。
    /// </summary>
    public static void GetAcuteCornerClears(SetSquareModel model, out double clearB, out double clearC)
    {
        // The band depth here equals GetOriginClearDip(model.Scale), so the ring and the origin
        // clearance share one thickness.
        double ring = SetSquareModel.ScaleBandDepthDip * model.Scale;
        double uniformScale = model.Scale;
        double originClear = GetOriginClearDip(uniformScale);
        // The factor equals SetSquareModel.DipPerCm, so this is the leg length in DIP before any
        // clearance is added.
        double rawHoriz = model.HorizLegCm * 37.7952755906 * uniformScale;
        double rawVert = model.VertLegCm * 37.7952755906 * uniformScale;
        clearB = 0;
        clearC = 0;
        // The angles depend on the leg lengths, and the lengths include the clearances being
        // solved for. Up to six rounds feed each result back in until both clearances change by
        // less than 0.01 DIP.
        for (int i = 0; i < 6; i++)
        {
            double horiz = originClear + rawHoriz + clearB;
            double vert = originClear + rawVert + clearC;
            var aRaw = new Point(0, 0);
            var bRaw = new Point(horiz, 0);
            var cRaw = new Point(0, -vert);
            double angB = InteriorAngleAt(bRaw, aRaw, cRaw);
            double angC = InteriorAngleAt(cRaw, aRaw, bRaw);
            double nextB = CornerClearanceAlongEdge(angB, ring);
            double nextC = CornerClearanceAlongEdge(angC, ring);
            // Worked 45-45 example at scale 1. Round one gives legs of 37.808 + 377.953 = 415.76,
            // angles of 45°, and clearances of 37.808 / tan 22.5° ≈ 91.28. Round two keeps the
            // angles, so it converges with clearB = clearC ≈ 91.28.
            if (Math.Abs(nextB - clearB) < 0.01 && Math.Abs(nextC - clearC) < 0.01)
            {
                clearB = nextB;
                clearC = nextC;
                break;
            }
            clearB = nextB;
            clearC = nextC;
        }
    }

    public static double GetHorizDisplayLegDip(SetSquareModel model)
    {
        // Only the B clearance lengthens the horizontal leg AB, so the C result is discarded.
        GetAcuteCornerClears(model, out var clearB, out _);
        double uniformScale = model.Scale;
        // At scale 1 for the 45-45 kind this gives 37.808 + 377.953 + 91.276 ≈ 507.04 DIP.
        return GetOriginClearDip(uniformScale) + model.HorizLegCm * 37.7952755906 * uniformScale + clearB;
    }

    public static double GetVertDisplayLegDip(SetSquareModel model)
    {
        GetAcuteCornerClears(model, out _, out var clearC);
        double uniformScale = model.Scale;
        // This is the vertical leg AC counterpart, and it takes the C clearance.
        return GetOriginClearDip(uniformScale) + model.VertLegCm * 37.7952755906 * uniformScale + clearC;
    }

    /// <summary>
    /// 由锐角内角 <paramref name="interiorAngleRad"/> 与切口带厚度 <paramref name="bandDepth"/>
    /// 计算锐角裁剪沿边距离；内角越小裁剪越大。
    /// </summary>
    public static double CornerClearanceAlongEdge(double interiorAngleRad, double bandDepth)
    {
        // The clearance is the distance from the vertex, along one side, to where a band of the
        // given depth inside both sides meets, which is depth / tan(angle/2). For a 90° angle it
        // equals the depth.
        double half = interiorAngleRad * 0.5;
        // Below 0.05 rad of half angle the tangent approaches zero and the result would blow up,
        // so it is capped at four band depths.
        if (half < 0.05)
            return bandDepth * 4;
        return bandDepth / Math.Tan(half);
    }

    /// <summary>命中环均匀时，按指针相对各角的方向区分边 AB/边 AC/边 BC。</summary>
    public static int ResolveInkBandEdgeAmbiguity(SetSquareModel model, Point ink,
        IReadOnlyList<(int EdgeIndex, Point Point, double Distance)> hits)
    {
        Point local = InkToLocal(model, ink);
        GetLocalVertices(model, out var a, out var b, out var c);
        double uniformScale = model.Scale;
        // The corridor is 40 DIP at scale 1 and grows with the scale. Only within this distance of
        // a vertex are the two edges meeting there disambiguated.
        double corridor = 20 * uniformScale * 2;
        var indices = new HashSet<int>(hits.Select(h => h.EdgeIndex));

        // Near A, AB lies on +X and AC on −Y, so comparing X with |Y| picks the nearer leg by
        // direction. The tie goes to AB.
        if (indices.Contains(0) && indices.Contains(1) && RulerGeometry.Distance(local, a) <= corridor)
            return local.X >= Math.Abs(local.Y) ? 0 : 1;

        // Near B the pointer direction from B is compared with the directions toward A (edge AB)
        // and toward C (edge BC).
        if (indices.Contains(0) && indices.Contains(2) && RulerGeometry.Distance(local, b) <= corridor)
            return PreferEdgeAlongCorner(local, b, a, c, 0, 2);

        if (indices.Contains(1) && indices.Contains(2) && RulerGeometry.Distance(local, c) <= corridor)
            return PreferEdgeAlongCorner(local, c, a, b, 1, 2);

        // This fallback picks the nearest hit. An empty hits list makes First throw
        // InvalidOperationException.
        return hits.OrderBy(h => h.Distance).First().EdgeIndex;
    }

    private static double InteriorAngleAt(Point corner, Point p1, Point p2)
    {
        var v1 = p1 - corner;
        var v2 = p2 - corner;
        double l1 = v1.Length;
        double l2 = v2.Length;
        // If either side is degenerate, a right angle is assumed so that the callers still get a
        // finite angle.
        if (l1 < 1e-6 || l2 < 1e-6)
            return Math.PI / 2;
        double dot = v1.X * v2.X + v1.Y * v2.Y;
        // The clamp keeps rounding just past ±1 from making Acos return NaN.
        return Math.Acos(Math.Clamp(dot / (l1 * l2), -1, 1));
    }

    /// <param name="edgeTowardA">local 更靠近 corner–A 边</param>
    private static int PreferEdgeAlongCorner(Point local, Point corner, Point adj0, Point adj1, int edgeTowardA, int edgeTowardOther)
    {
        var toward = local - corner;
        double tl = toward.Length;
        if (tl < 1e-6)
            return edgeTowardA;
        var u0 = adj0 - corner;
        var u1 = adj1 - corner;
        double l0 = u0.Length;
        double l1 = u1.Length;
        if (l0 < 1e-6 || l1 < 1e-6)
            return edgeTowardA;
        // Each score is the cosine between the pointer direction and one adjacent side, so the
        // larger score is the side the pointer lies more closely along. Ties go to edgeTowardA.
        double score0 = (toward.X * u0.X + toward.Y * u0.Y) / (tl * l0);
        double score1 = (toward.X * u1.X + toward.Y * u1.Y) / (tl * l1);
        return score0 >= score1 ? edgeTowardA : edgeTowardOther;
    }

    public static Point LocalToInk(SetSquareModel model, Point local)
    {
        // This is a standard rotation by AngleDeg followed by a translation to RightAngleInk. With
        // AngleDeg 90, local (10, 0) maps to RightAngleInk + (0, 10).
        double rad = model.AngleDeg * Math.PI / 180;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        return new Point(
            model.RightAngleInk.X + cos * local.X - sin * local.Y,
            model.RightAngleInk.Y + sin * local.X + cos * local.Y);
    }

    public static Point InkToLocal(SetSquareModel model, Point ink)
    {
        // This inverts LocalToInk: it subtracts the translation and then rotates by the negated
        // angle.
        double rad = -model.AngleDeg * Math.PI / 180;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        double dx = ink.X - model.RightAngleInk.X;
        double dy = ink.Y - model.RightAngleInk.Y;
        return new Point(cos * dx - sin * dy, sin * dx + cos * dy);
    }

    /// <summary>三角边对应的 ink 线段（AB、AC、BC）。</summary>
    public static void GetEdgesInk(SetSquareModel model,
        out Point a0, out Point a1,
        out Point b0, out Point b1,
        out Point c0, out Point c1)
    {
        // The out pairs name edges, not vertices: a0–a1 is AB, b0–b1 is AC and c0–c1 is BC.
        GetLocalVertices(model, out var loc0, out var loc1, out var loc2);
        a0 = LocalToInk(model, loc0);
        a1 = LocalToInk(model, loc1);
        b0 = LocalToInk(model, loc0);
        b1 = LocalToInk(model, loc2);
        c0 = LocalToInk(model, loc1);
        c1 = LocalToInk(model, loc2);
    }

    /// <param name="edgeIndex">0=AB, 1=AC, 2=BC</param>
    public static (Point AEnd, Point BEnd) GetEdgeInk(SetSquareModel model, int edgeIndex)
    {
        ValidateEdgeIndex(edgeIndex);
        // All three edges are computed even though one is returned, so each call pays for the full
        // vertex iteration.
        GetEdgesInk(model, out var a0, out var a1, out var b0, out var b1, out var c0, out var c1);
        return edgeIndex switch
        {
            0 => (a0, a1),
            1 => (b0, b1),
            2 => (c0, c1),
            _ => throw new UnreachableException()
        };
    }

    public static bool IsPointInside(Point ink, SetSquareModel model)
    {
        GetLocalVertices(model, out var a, out var b, out var c);
        // The test runs in the local frame, so rotation does not affect it.
        return PointInTriangle(InkToLocal(model, ink), a, b, c);
    }

    public static bool IsInAnyEdgeInkBand(Point ink, SetSquareModel model)
    {
        // The margins are scaled once and shared by all three edge tests.
        var (outsideDip, insideDip) = RulerGeometry.GetScaledEdgeInkBandMargins(model.Scale);
        for (int i = 0; i < EdgeCount; i++)
        {
            if (IsInEdgeInkBand(ink, model, i, outsideDip, insideDip))
                return true;
        }
        return false;
    }

    public static bool IsInEdgeInkBand(Point ink, SetSquareModel model, int edgeIndex,
        double outsideMarginDip, double insideMarginDip)
    {
        var (p0, p1) = GetEdgeInk(model, edgeIndex);
        GetLocalVertices(model, out var la, out var lb, out var lc);
        // The opposite vertex tells RulerGeometry which side of the segment is the inside, so the
        // inside and outside margins go to the right sides.
        var opposite = GetOppositeVertexLocal(edgeIndex, la, lb, lc);
        var oppositeInk = LocalToInk(model, opposite);
        return RulerGeometry.IsInSegmentEdgeInkBand(ink, p0, p1, oppositeInk,
            outsideMarginDip, insideMarginDip, true);
    }

    /// <summary>
    /// 点是否可承载工具菜单：边带外障碍环 + 裁剪体内部；直角刻度为独立用户图层，不再单独命中。
    /// </summary>
    public static bool IsPointOnChrome(SetSquareModel model, Point ink)
    {
        // Edge bands are checked first, so a point in a band is never chrome, even when it also
        // lies inside the triangle or on a handle.
        if (IsInAnyEdgeInkBand(ink, model))
            return false;
        if (IsPointInside(ink, model))
            return true;

        Point local = InkToLocal(model, ink);
        double scale = model.Scale;
        double handle = SetSquareModel.HandleSizeDip * scale;
        GetLocalHandleCenters(model, out var close, out var zoom, out var resize, out var rotate, out _);
        // Each handle's hit square is half the handle plus an unscaled 2 DIP, which gives 17 DIP
        // at scale 1.
        double half = handle * 0.5 + 2;
        if (InSquare(local, close, half))
            return true;
        if (InSquare(local, zoom, half))
            return true;
        if (InSquare(local, resize, half))
            return true;
        if (InSquare(local, rotate, half))
            return true;

        // The unit handle center is not square-tested because its hit area is this wider
        // rectangle.
        var unitRect = GetLocalUnitButtonRect(model);
        if (unitRect.Contains(local))
            return true;

        return false;
    }

    private static bool InSquare(Point local, Point center, double half) =>
        Math.Abs(local.X - center.X) <= half && Math.Abs(local.Y - center.Y) <= half;

    /// <summary>
    /// 给定工具箱视图中的几何中心 ink 坐标，求<b>直角尖顶点 A</b> 该摆放的 ink 坐标。
    /// <para>
    /// 三角形几何中心 ≈ 三顶点包围盒（含按钮区）中心：直角尖在包围盒一角，
    /// 故直角 ink = visualCenter − R(angle) · center(localBBox)。
    /// </para>
    /// </summary>
    public static Point RightAngleInkForVisualCenter(SetSquareModel model, Point visualCenterInk)
    {
        GetLocalVertices(model, out var a, out var b, out var c);
        // The floor keeps the button margin positive for a zero or negative scale.
        double scale = Math.Max(model.Scale, 0.01);
        // The box is padded by 0.6 of a handle so that buttons sitting outside the vertices still
        // count toward the visual extent.
        double buttonMargin = SetSquareModel.HandleSizeDip * scale * 0.60;
        double minX = Math.Min(a.X, Math.Min(b.X, c.X)) - buttonMargin;
        double maxX = Math.Max(a.X, Math.Max(b.X, c.X)) + buttonMargin;
        double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y)) - buttonMargin;
        double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y)) + buttonMargin;
        double cx = (minX + maxX) * 0.5;
        double cy = (minY + maxY) * 0.5;
        double rad = model.AngleDeg * Math.PI / 180;
        double cos = Math.Cos(rad);
        double sin = Math.Sin(rad);
        double rCx = cos * cx - sin * cy;
        double rCy = sin * cx + cos * cy;
        // Subtracting the rotated box center means LocalToInk applied to (cx, cy) lands exactly on
        // visualCenterInk.
        return new Point(visualCenterInk.X - rCx, visualCenterInk.Y - rCy);
    }

    public static void GetLocalHandleCenters(SetSquareModel model,
        out Point close, out Point zoom, out Point resize, out Point rotate, out Point unit)
    {
        GetLocalVertices(model, out var a, out var b, out var c);
        double scale = model.Scale;
        double handle = SetSquareModel.HandleSizeDip * scale;
        double gap = SetSquareModel.HandleGapDip * scale;
        const double cornerPad = 6;
        double bandInner = SetSquareModel.ScaleBandDepthDip * scale;
        // The unit, close and zoom buttons sit this far inward from edge AC: the band, a little
        // over half a handle, and a scaled 6-DIP pad. At scale 1 that is 37.808 + 16.5 + 6 ≈
        // 60.31.
        double unitInner = bandInner + handle * 0.55 + cornerPad * scale;
        double zoomInner = bandInner + handle * 0.5 + gap;
        double vertCm = model.AnchorVertLegCm;
        // The anchor leg is used, not the current VertLegCm, so the button positions along AC do
        // not move when the legs are resized.
        double vertDip = vertCm * SetSquareModel.DipPerCm * scale;
        double edgeRatio = model.Kind == RulerKind.SetSquare3060
            ? SetSquareModel.ZoomVertAlongRatio3060
            : SetSquareModel.ZoomVertAlongRatio;
        // At scale 1 the 45-45 kind gives 377.95 × 0.48 ≈ 181.42, zoom at 143.42 and unit at
        // 105.42. These are the distances from A along AC, stacked toward A.
        double closeAlong = vertDip * edgeRatio;
        double zoomAlong = closeAlong - handle - gap;
        double unitAlong = zoomAlong - handle - gap;
        double minUnitAlong = unitInner + handle * 0.5;
        // If the stack would push the unit button into the corner band, it is rebuilt outward from
        // the minimum, keeping the same order and spacing.
        if (unitAlong < minUnitAlong)
        {
            unitAlong = minUnitAlong;
            zoomAlong = unitAlong + handle + gap;
            closeAlong = zoomAlong + handle + gap;
        }
        // The inward hint b makes the inset move from AC toward the triangle's interior.
        close = PlaceOnEdgeAt(a, c, b, unitInner, closeAlong);
        zoom = PlaceOnEdgeAt(a, c, b, unitInner, zoomAlong);
        unit = PlaceOnEdgeAt(a, c, b, unitInner, unitAlong);
        // The resize handle sits near corner B, at distance zoomInner from both sides that meet
        // there.
        resize = InsetCorner(b, a, c, zoomInner);
        var dir = a - b;
        double len = Math.Sqrt(dir.X * dir.X + dir.Y * dir.Y);
        if (len > 1e-6)
        {
            dir.X /= len;
            dir.Y /= len;
            // The rotate handle sits one handle plus gap from resize, toward A along edge AB.
            rotate = new Point(resize.X + dir.X * (handle + gap), resize.Y + dir.Y * (handle + gap));
        }
        else
        {
            rotate = resize;
        }
    }

    /// <summary>
    /// “mm/cm”按钮的局部矩形（设备无关 DIP），用于命中测试。
    /// </summary>
    public static Rect GetLocalUnitButtonRect(SetSquareModel model)
    {
        GetLocalHandleCenters(model, out var close, out _, out _, out _, out var unit);
        double scale = model.Scale;
        double handle = SetSquareModel.HandleSizeDip * scale;
        double padH = SetSquareModel.UnitButtonPaddingHDip * scale;
        double fontSize = SetSquareModel.UnitLabelFontSizeDip * scale;
        double estWidth = Math.Max(handle, EstimateUnitButtonWidth(fontSize, padH));
        // Since AC lies on x = 0, close and unit share the same X. The rectangle starts half a
        // handle left of that center and extends right by the estimated width.
        return new Rect(close.X - handle * 0.5, unit.Y - handle * 0.5, estWidth, handle);
    }

    private static Point PlaceOnEdgeAt(Point e0, Point e1, Point inwardHint, double inset, double alongDist)
    {
        var across = e1 - e0;
        double acLen = Math.Sqrt(across.X * across.X + across.Y * across.Y);
        if (acLen < 1e-6)
            return e0;
        // The clamp keeps the point between e0 and e1 even if alongDist exceeds the edge length.
        double t = Math.Clamp(alongDist / acLen, 0, 1);
        var onEdge = new Point(e0.X + across.X * t, e0.Y + across.Y * t);
        var normal = RulerGeometry.GetEdgeInwardNormal(e0, e1, inwardHint);
        return new Point(onEdge.X + normal.X * inset, onEdge.Y + normal.Y * inset);
    }

    /// <summary>原点处黑色三角点（局部坐标）。</summary>
    public static Point GetDividerRightAngleLocal(SetSquareModel model)
    {
        double margin = GetOriginClearDip(model.Scale);
        // This is the point at the origin clearance from both legs, which is what InsetCorner
        // yields for A with the same inset.
        return new Point(margin, -margin);
    }

    private static double EstimateUnitButtonWidth(double fontSize, double padH)
    {
        double wCm = MeasureRoughTextWidth("cm", fontSize);
        double wMm = MeasureRoughTextWidth("mm", fontSize);
        // At scale 1 each label estimates to 2 × 16 × 0.62 = 19.84, plus 20 of padding gives
        // 39.84, which is wider than the 30-DIP handle.
        return Math.Max(wCm, wMm) + padH * 2;
    }

    private static double MeasureRoughTextWidth(string text, double fontSize) =>
        text.Length * fontSize * 0.62;

    public static void GetInsetLocalVertices(SetSquareModel model, double insetDip,
        out Point a, out Point b, out Point c)
    {
        GetLocalVertices(model, out var p0, out var p1, out var p2);
        // Each vertex is pulled inward so that the result lies insetDip from both sides meeting
        // there.
        a = InsetCorner(p0, p1, p2, insetDip);
        b = InsetCorner(p1, p0, p2, insetDip);
        c = InsetCorner(p2, p0, p1, insetDip);
    }

    private static Point InsetCorner(Point p, Point p1, Point p2, double inset)
    {
        var v1 = p1 - p;
        var v2 = p2 - p;
        double l1 = v1.Length;
        double l2 = v2.Length;
        // A zero or negative inset and degenerate sides return the vertex unchanged.
        if (l1 < 1e-6 || l2 < 1e-6 || inset <= 0)
            return p;
        v1 /= l1;
        v2 /= l2;
        var bisector = v1 + v2;
        double bLen = bisector.Length;
        if (bLen < 1e-6)
            return p;
        bisector /= bLen;
        double dot12 = v1.X * v2.X + v1.Y * v2.Y;
        double interior = Math.Acos(Math.Clamp(dot12, -1, 1));
        // Moving inset / sin(angle/2) along the bisector gives perpendicular distance inset from
        // both sides. At A's right angle this lands at (inset, −inset).
        double denom = Math.Sin(interior / 2);
        // Near-zero angles would make the distance explode, so the vertex is returned instead.
        if (denom < 0.001)
            return p;
        double dist = inset / denom;
        return new Point(p.X + bisector.X * dist, p.Y + bisector.Y * dist);
    }

    public static Rect GetLocalBounds(SetSquareModel model, double padDip = 0)
    {
        GetLocalVertices(model, out var a, out var b, out var c);
        // The padding is applied equally on all four sides.
        double minX = Math.Min(a.X, Math.Min(b.X, c.X)) - padDip;
        double maxX = Math.Max(a.X, Math.Max(b.X, c.X)) + padDip;
        double minY = Math.Min(a.Y, Math.Min(b.Y, c.Y)) - padDip;
        double maxY = Math.Max(a.Y, Math.Max(b.Y, c.Y)) + padDip;
        return new Rect(minX, minY, maxX - minX, maxY - minY);
    }

    private static bool PointInTriangle(Point p, Point a, Point b, Point c)
    {
        double d1 = Sign(p, a, b);
        double d2 = Sign(p, b, c);
        double d3 = Sign(p, c, a);
        // Points on an edge give a zero sign and count as inside. The test does not depend on
        // vertex winding.
        bool hasNeg = d1 < 0 || d2 < 0 || d3 < 0;
        bool hasPos = d1 > 0 || d2 > 0 || d3 > 0;
        return !(hasNeg && hasPos);
    }

    private static double Sign(Point p1, Point p2, Point p3) =>
        (p1.X - p3.X) * (p2.Y - p3.Y) - (p2.X - p3.X) * (p1.Y - p3.Y);
}
