using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen.Ink;

/// <summary>
/// A committed stroke whose colour was recovered from the wet (glass) preview rather than from
/// the pen settings. The recovered colour travels on the drawing attributes under
/// <see cref="CommittedColorKey"/>; pieces cut from such a stroke stay glass strokes.
/// </summary>
internal sealed class GlassInkStroke : Stroke
{
    /// <summary>DrawingAttributes property: the committed colour as a 0xAARRGGBB int.</summary>
    public static readonly Guid CommittedColorKey = new("b3f5e0c2-9a41-4d7e-8c26-0e5d71a4f9b3");

    private GlassInkStroke(StylusPointCollection points, DrawingAttributes da)
        : base(points, da)
    {
    }

    public static bool TryCommittedColor(DrawingAttributes da, out Color color)
    {
        if (da.ContainsPropertyData(CommittedColorKey) && da.GetPropertyData(CommittedColorKey) is int argb)
        {
            color = Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
            return true;
        }

        color = default;
        return false;
    }

    /// <summary>The same points, attributes and stroke properties as a glass stroke.</summary>
    public static Stroke Wrap(Stroke stroke)
    {
        if (stroke is GlassInkStroke)
            return stroke;
        var glass = new GlassInkStroke(stroke.StylusPoints, stroke.DrawingAttributes);
        CopyProperties(stroke, glass);
        return glass;
    }

    /// <summary>
    /// A piece of <paramref name="source"/> (an eraser cut) with the given points: the same kind
    /// of stroke, carrying the source's stroke properties (signature owner, shape group).
    /// </summary>
    public static Stroke Piece(Stroke source, StylusPointCollection points, DrawingAttributes da)
    {
        Stroke piece = source is GlassInkStroke
            ? new GlassInkStroke(points, da)
            : new Stroke(points, da);
        CopyProperties(source, piece);
        return piece;
    }

    public override Stroke Clone()
    {
        var copy = new GlassInkStroke(StylusPoints.Clone(), DrawingAttributes.Clone());
        CopyProperties(this, copy);
        return copy;
    }

    private static void CopyProperties(Stroke from, Stroke to)
    {
        foreach (var id in from.GetPropertyDataIds())
            to.AddPropertyData(id, from.GetPropertyData(id));
    }
}
