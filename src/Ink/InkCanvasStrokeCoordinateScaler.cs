using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Media;

namespace CalmeFen.Ink;

/// <summary>
/// Uniform (or non-uniform) coordinate remap of committed strokes after the ink canvas surface size changes.<br/>
/// WPF <see cref="Stroke.Transform(Matrix, bool)"/> uses an axis-only scale matrix (no rotation).<br/>
/// </summary>
internal static class InkCanvasStrokeCoordinateScaler
{
    private const double Epsilon = 1e-4;

    /// <summary>
    /// Scales every stroke in the canvas so coordinates match the new logical size.<br/>
    /// <paramref name="scaleX"/> = newWidth / oldWidth, <paramref name="scaleY"/> = newHeight / oldHeight.<br/>
    /// </summary>
    public static void ScaleAllStrokes(InkCanvas canvas, double scaleX, double scaleY)
    {
        ScaleAllStrokes(canvas, scaleX, scaleY, null);
    }

    public static void ScaleAllStrokes(InkCanvas canvas, double scaleX, double scaleY, HashSet<Stroke>? visited)
    {
        if (canvas == null)
            return;
        // Scales within 1e-4 of 1 on both axes are treated as no change, so near-identical sizes
        // do not transform every stroke.
        if (Math.Abs(scaleX - 1.0) < Epsilon && Math.Abs(scaleY - 1.0) < Epsilon)
            return;

        // The matrix is scale-only. For example, a width change from 800 to 1200 with the same
        // height gives scaleX 1.5, scaleY 1, and (100, 40) maps to (150, 40).
        var matrix = new Matrix(scaleX, 0, 0, scaleY, 0, 0);
        foreach (Stroke stroke in canvas.Strokes)
            TransformDedup(stroke, matrix, visited);
    }
    /// <summary>
    /// Scales strokes held in a list rather than on the canvas.<br/>
    /// </summary>
    public static void ScaleStrokes(IReadOnlyList<Stroke> strokes, double scaleX, double scaleY)
    {
        ScaleStrokes(strokes, scaleX, scaleY, null);
    }

    public static void ScaleStrokes(IReadOnlyList<Stroke> strokes, double scaleX, double scaleY, HashSet<Stroke>? visited)
    {
        if (strokes == null || strokes.Count == 0)
            return;
        if (Math.Abs(scaleX - 1.0) < Epsilon && Math.Abs(scaleY - 1.0) < Epsilon)
            return;

        var matrix = new Matrix(scaleX, 0, 0, scaleY, 0, 0);
        foreach (Stroke stroke in strokes)
            TransformDedup(stroke, matrix, visited);
    }

    private static void TransformDedup(Stroke stroke, Matrix matrix, HashSet<Stroke>? visited)
    {
        // When a visited set is passed, HashSet.Add returns false for strokes that were already
        // scaled, so each stroke is transformed once across calls that share the set.
        if (visited != null && !visited.Add(stroke))
            return;
        try
        {
            // applyToStylusTip also scales the tip, so stroke widths follow the surface size.
            stroke.Transform(matrix, applyToStylusTip: true);
        }
        catch (Exception ex)
        {
            // A stroke that fails to transform is logged and left as is; the remaining strokes are
            // still scaled.
            Trace.WriteLine($"[InkCanvasStrokeCoordinateScaler] Stroke.Transform skipped: {ex.Message}");
        }
    }
}
