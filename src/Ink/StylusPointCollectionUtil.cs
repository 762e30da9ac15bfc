/*
 * Copies stylus point collections. ToDrawableStrokePoints turns any input into something a stroke
 * can draw: two or more points are cloned, no points give an empty collection, and one point
 * becomes two identical points that keep only X, Y and pressure.
 */
using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>
/// A stroke needs two points to draw; a single point is duplicated.
/// </summary>
internal static class StylusPointCollectionUtil
{
    public static StylusPointCollection Clone(StylusPointCollection source)
    {
        var count = source.Count;
        // The copy keeps the source's description and preallocates count slots.
        var copy = new StylusPointCollection(source.Description, count);
        for (var i = 0; i < count; i++)
            copy.Add(source[i]);
        return copy;
    }

    public static StylusPointCollection ToDrawableStrokePoints(StylusPointCollection source)
    {
        var count = source.Count;
        if (count >= 2)
            return Clone(source);
        if (count == 0)
            return new StylusPointCollection();

        var p = source[0];
        var pair = new StylusPointCollection(2);
        pair.Add(new StylusPoint(p.X, p.Y, p.PressureFactor));
        pair.Add(new StylusPoint(p.X, p.Y, p.PressureFactor));
        return pair;
    }
}
