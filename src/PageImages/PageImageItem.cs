using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace CalmeFen.PageImages;

/// <summary>
/// A picture placed on a page: its bitmap and its rotated box in canvas coordinates. Images sit
/// under the ink unless <see cref="IsAboveInk"/> is set; <see cref="ZIndex"/> orders them within
/// their layer.
/// </summary>
internal sealed class PageImageItem
{
    public Guid Id { get; set; } = Guid.NewGuid();

    public BitmapSource? Source { get; set; }
    public double CenterX { get; set; }
    public double CenterY { get; set; }
    public double Width { get; set; }
    public double Height { get; set; }
    public double AngleDegrees { get; set; }

    public int ZIndex { get; set; }

    /// <summary>Whether the image is drawn above the board's ink strokes.</summary>
    public bool IsAboveInk { get; set; }

    /// <summary>
    /// Copies the geometry and shares the frozen bitmap. The copy keeps the same Id, so it stands
    /// for the same image.
    /// </summary>
    public PageImageItem CloneShallow() => (PageImageItem)MemberwiseClone();

    internal static void ScaleGeometry(IEnumerable<PageImageItem> items, double sx, double sy)
    {
        if (Math.Abs(sx - 1.0) < 1e-4 && Math.Abs(sy - 1.0) < 1e-4)
            return;
        foreach (var it in items)
        {
            it.CenterX *= sx;
            it.CenterY *= sy;
            // The 0.5 floor keeps scaled images hit-testable, as GetAxisBounds requires.
            it.Width = Math.Max(0.5, it.Width * sx);
            it.Height = Math.Max(0.5, it.Height * sy);
        }
    }

    /// <summary>Axis-aligned bounds of the rotated box; Rect.Empty under 0.5 on either side.</summary>
    internal Rect GetAxisBounds()
    {
        if (Width < 0.5 || Height < 0.5)
            return Rect.Empty;
        GetOrientedCorners(out var tl, out var tr, out var br, out var bl);
        var r = new Rect(tl, br);
        r.Union(tr);
        r.Union(bl);
        return r;
    }

    /// <summary>
    /// Corners of the box turned by <see cref="AngleDegrees"/> about its centre (clockwise on
    /// screen, as RotateTransform), each half side grown by the given amounts.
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
        double rad = AngleDegrees * Math.PI / 180.0;
        double cos = Math.Cos(rad), sin = Math.Sin(rad);
        Point At(double ox, double oy) => new(CenterX + ox * cos - oy * sin, CenterY + ox * sin + oy * cos);
        tl = At(-hw, -hh);
        tr = At(hw, -hh);
        br = At(hw, hh);
        bl = At(-hw, hh);
    }

    internal bool IntersectsLasso(Geometry lassoClosedFill)
    {
        if (Width < 0.5 || Height < 0.5)
            return false;
        try
        {
            var box = new RectangleGeometry(
                new Rect(CenterX - Width * 0.5, CenterY - Height * 0.5, Width, Height),
                0,
                0,
                new RotateTransform(AngleDegrees, CenterX, CenterY));
            var overlap = Geometry.Combine(lassoClosedFill, box, GeometryCombineMode.Intersect, null, 0.25, ToleranceType.Absolute);
            var b = overlap.Bounds;
            return !b.IsEmpty && (b.Width > 0.0001 || b.Height > 0.0001);
        }
        catch
        {
            return false;
        }
    }
}
