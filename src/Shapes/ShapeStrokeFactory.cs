/*
 * Turns a drag from start to end into ink strokes for one shape. Drags too small for the kind, or
 * that yield no paths, return an empty list. Each path with at least two points becomes one
 * Stroke, and when several strokes result they share a new group id.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;

namespace CalmeFen.Shapes;

internal static class ShapeStrokeFactory
{
    public static IReadOnlyList<Stroke> CreateStrokes(
        ShapeKind kind,
        Point start,
        Point end,
        DrawingAttributes drawingAttributes)
    {
        if (!ShapeGeometryBuilder.IsLargeEnough(kind, start, end))
            return [];

        var paths = ShapeGeometryBuilder.BuildShapePaths(kind, start, end);
        if (paths.Count == 0)
            return [];

        var strokes = new List<Stroke>(paths.Count);
        foreach (var geometry in paths)
        {
            if (geometry.Count < 2)
                continue;

            var points = new StylusPointCollection();
            foreach (var p in geometry)
                points.Add(new StylusPoint(p.X, p.Y));

            // Each stroke gets its own copy of the attributes, so changing one stroke's attributes
            // leaves the others unchanged.
            strokes.Add(new Stroke(points, drawingAttributes.Clone()));
        }

        ShapeStrokeMetadata.TagAsShapeGroup(strokes);
        return strokes;
    }
}
