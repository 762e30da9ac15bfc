/*
 * Stores the position, size, rotation, font and color of one floating text box, and derives
 * geometry from them. The box rotates by AngleDegrees about (CenterX, CenterY). Every geometry
 * method takes a shortcut when the angle's magnitude is under 1e-6. GetAxisBounds,
 * GetOrientedCorners and GetFillGeometry all apply the same corner rotation, and IntersectsLasso
 * hit-tests with the frozen fill geometry. ScaleGeometry rescales a set of items in place.
 * ColorFromArgb and ColorToArgb convert between the packed ColorArgb value and a WPF Color.
 */
using System.Windows;
using System.Windows.Media;

namespace CalmeFen.PageTexts;

/// <summary>
/// Holds geometry + content for a floating text box that sits on the active page canvas,
/// under the ink layer.
/// </summary>
internal sealed class PageTextItem
{
    /// <summary>
    /// CloneShallow copies this value, so a clone keeps the same identity instead of getting a new
    /// Guid.
    /// </summary>
    public Guid Id { get; set; } = Guid.NewGuid();

    public string Text { get; set; } = "";
    /// <summary>
    /// The center is the rotation pivot; Width and Height are the unrotated box size around it.
    /// </summary>
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    /// <summary>
    /// Applied with x' = cx + ox·cos − oy·sin and y' = cy + ox·sin + oy·cos, which matches
    /// RotateTransform, so positive angles turn clockwise in y-down canvas space.
    /// </summary>
    public double AngleDegrees { get; set; }

    public string FontFamily { get; set; } = "Microsoft YaHei UI";
    public double FontSize { get; set; } = 28;
    public FontWeight FontWeight { get; set; } = FontWeights.Normal;
    /// <summary>
    /// Packed with alpha in the top byte, then red, green and blue, which is the layout
    /// ColorFromArgb unpacks.
    /// </summary>
    public uint ColorArgb { get; set; } = 0xFFFFFFFF; // ARGB, default white

    public int ZIndex { get; set; }

    /// <summary>Whether the text is drawn above the board's ink strokes.</summary>
    public bool IsAboveInk { get; set; }

    /// <summary>
    /// Copies every property, Id included, into a new instance; all copied values are strings or
    /// value types.
    /// </summary>
    public PageTextItem CloneShallow()
    {
        return new PageTextItem
        {
            Id = Id,
            Text = Text,
            CenterX = CenterX,
            CenterY = CenterY,
            Width = Width,
            Height = Height,
            AngleDegrees = AngleDegrees,
            ZIndex = ZIndex,
            IsAboveInk = IsAboveInk,
            FontFamily = FontFamily,
            FontSize = FontSize,
            FontWeight = FontWeight,
            ColorArgb = ColorArgb
        };
    }

    /// <summary>
    /// Centers and sizes scale per axis, while the font scales by the smaller factor so the text
    /// still fits both axes. With sx=0.5 and sy=2, Width halves, Height doubles and FontSize 28
    /// becomes 14. The call returns without changes when both factors are within 1e-4 of 1.
    /// AngleDegrees is left unchanged.
    /// </summary>
    internal static void ScaleGeometry(IEnumerable<PageTextItem> items, double sx, double sy)
    {
        if (Math.Abs(sx - 1.0) < 1e-4 && Math.Abs(sy - 1.0) < 1e-4)
            return;
        foreach (var it in items)
        {
            it.CenterX *= sx;
            it.CenterY *= sy;
            // The 0.5 floor keeps boxes at the size that GetAxisBounds and GetFillGeometry still
            // accept, because anything below 0.5 is treated as empty there.
            it.Width = Math.Max(0.5, it.Width * sx);
            it.Height = Math.Max(0.5, it.Height * sy);
            // The font is floored at 8, so 28 scaled by 0.2 gives 8 instead of 5.6.
            it.FontSize = Math.Max(8, it.FontSize * Math.Min(sx, sy));
        }
    }

    /// <summary>
    /// Each byte is shifted down and masked, so 0xFFFFFFFF gives A=R=G=B=255.
    /// </summary>
    internal static Color ColorFromArgb(uint argb) =>
        Color.FromArgb((byte)(argb >> 24 & 0xFF), (byte)(argb >> 16 & 0xFF), (byte)(argb >> 8 & 0xFF), (byte)(argb & 0xFF));

    internal static uint ColorToArgb(Color c) => ((uint)c.A << 24) | ((uint)c.R << 16) | ((uint)c.G << 8) | c.B;

    /// <summary>
    /// Returns Rect.Empty for a box under 0.5 on either side. Otherwise it rotates the four corner
    /// offsets and takes their min/max. A 100×40 box at the origin turned 90° gives corners such as
    /// (20, −50), and the bounds become (−20, −50, 40, 100).
    /// </summary>
    internal Rect GetAxisBounds()
    {
        if (Width < 0.5 || Height < 0.5)
            return Rect.Empty;
        double hw = Width * 0.5, hh = Height * 0.5;
        if (Math.Abs(AngleDegrees) < 1e-6)
            return new Rect(CenterX - hw, CenterY - hh, Width, Height);
        double rad = AngleDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        Span<(double X, double Y)> corners =
        [
            (-hw, -hh),
            (hw, -hh),
            (hw, hh),
            (-hw, hh)
        ];
        // The first corner seeds all four extremes, so the zero initial values never reach the
        // result.
        bool first = true;
        double minL = 0, minT = 0, maxR = 0, maxB = 0;
        foreach (var (ox, oy) in corners)
        {
            double x = CenterX + ox * cos - oy * sin;
            double y = CenterY + ox * sin + oy * cos;
            if (first)
            {
                minL = maxR = x;
                minT = maxB = y;
                first = false;
            }
            else
            {
                minL = Math.Min(minL, x);
                minT = Math.Min(minT, y);
                maxR = Math.Max(maxR, x);
                maxB = Math.Max(maxB, y);
            }
        }

        return new Rect(minL, minT, maxR - minL, maxB - minT);
    }

    /// <summary>
    /// The grow amounts are added to the half extents before rotation, so padding around the box
    /// turns with it. Unlike GetAxisBounds, this method has no size check and returns corners even
    /// for a zero-size box.
    /// </summary>
    internal void GetOrientedCorners(
        out Point tl,
        out Point tr,
        out Point br,
        out Point bl,
        double visualHalfGrowW = 0,
        double visualHalfGrowH = 0)
    {
        double hw = Width * 0.5 + visualHalfGrowW;
        double hh = Height * 0.5 + visualHalfGrowH;
        if (Math.Abs(AngleDegrees) < 1e-6)
        {
            tl = new Point(CenterX - hw, CenterY - hh);
            tr = new Point(CenterX + hw, CenterY - hh);
            br = new Point(CenterX + hw, CenterY + hh);
            bl = new Point(CenterX - hw, CenterY + hh);
            return;
        }

        var rad = AngleDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        tl = new Point(CenterX + -hw * cos - -hh * sin, CenterY + -hw * sin + -hh * cos);
        tr = new Point(CenterX + hw * cos - -hh * sin, CenterY + hw * sin + -hh * cos);
        br = new Point(CenterX + hw * cos - hh * sin, CenterY + hw * sin + hh * cos);
        bl = new Point(CenterX + -hw * cos - hh * sin, CenterY + -hw * sin + hh * cos);
    }

    /// <summary>
    /// Intersects the lasso fill with the box's fill geometry, flattening curves to 0.25 units. A
    /// degenerate box, an empty overlap, or any exception from the combine counts as no hit.
    /// </summary>
    internal bool IntersectsLasso(Geometry lassoClosedFill)
    {
        try
        {
            var boxGeo = GetFillGeometry();
            if (boxGeo == null)
                return false;
            var overlap = Geometry.Combine(lassoClosedFill, boxGeo, GeometryCombineMode.Intersect, null, 0.25, ToleranceType.Absolute);
            var b = overlap.Bounds;
            // The overlap counts only if it has bounds and at least one side exceeds 0.0001, which
            // filters out rounding specks from the combine.
            return !b.IsEmpty && (b.Width > 0.0001 || b.Height > 0.0001);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Returns null below 0.5 on either side. A rotated box is wrapped in a GeometryGroup whose
    /// RotateTransform pivots on the center. Both results are frozen, so they are read-only once
    /// returned.
    /// </summary>
    private Geometry? GetFillGeometry()
    {
        if (Width < 0.5 || Height < 0.5)
            return null;
        double x = CenterX - Width * 0.5, y = CenterY - Height * 0.5;
        var rectGeo = new RectangleGeometry(new Rect(x, y, Width, Height));
        
        if (Math.Abs(AngleDegrees) < 1e-6)
        {
            rectGeo.Freeze();
            return rectGeo;
        }
        
        var g = new GeometryGroup();
        g.Children.Add(rectGeo);
        g.Transform = new RotateTransform(AngleDegrees, CenterX, CenterY);
        g.Freeze();
        return g;
    }
}
