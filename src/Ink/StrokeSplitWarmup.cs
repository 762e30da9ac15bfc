using System.Windows.Ink;

namespace CalmeFen.Ink;

/// <summary>
/// Background warm-up of strokes long enough for the eraser to split
/// (InkStrokeEraserUtil.SplitLongInkStrokes), run after a page is loaded or restored.
/// </summary>
internal static class StrokeSplitWarmup
{
    /// <summary>
    /// For a stroke with more points than <paramref name="splitThreshold"/>, builds the bounds that
    /// the stroke caches, so the first erase or page save that measures it does not build them while
    /// input is waiting. Shorter strokes are left alone.
    /// </summary>
    public static void EnsureSplittingIndexWarmupForPersistence(this Stroke stroke, int splitThreshold)
    {
        if (stroke.StylusPoints.Count > splitThreshold)
            stroke.GetBounds();
    }
}
