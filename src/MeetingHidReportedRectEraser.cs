using System.Windows.Controls;
using System.Windows.Ink;
using CalmeFen.Ink;

namespace CalmeFen;

/// <summary>
/// Erases the fitted HID eraser spans on the meeting board. The meeting board keeps no per-page
/// undo session, so this only erases along each span with the reported shape, splits long strokes
/// the erase left behind, and drops the adapter's active-drawing state.
/// </summary>
internal sealed class MeetingHidReportedRectEraser
{
    /// <summary>Strokes longer than this (points) are split after an erase, as on the main board.</summary>
    private const int MaxPointsPerStroke = 360;

    private readonly Func<InkCanvas?> _canvas;
    private readonly Func<InkCanvasStrokeAdapter?> _adapter;

    public MeetingHidReportedRectEraser(Func<InkCanvas?> canvas, Func<InkCanvasStrokeAdapter?> adapter)
    {
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _adapter = adapter ?? throw new ArgumentNullException(nameof(adapter));
    }

    public void EraseSpans(List<HidFittedEraseSpan> spans)
    {
        var canvas = _canvas();
        if (canvas == null || spans == null || spans.Count == 0 || canvas.Strokes.Count == 0)
            return;
        bool erased = false;
        foreach (var span in spans)
        {
            if (span.Path == null || span.Path.Count == 0)
                continue;
            StylusShape shape = span.Circle
                ? new EllipseStylusShape(span.Width, span.Width)
                : new RectangleStylusShape(span.Width, span.Height, span.RotationDeg);
            erased |= InkStrokeEraserUtil.EraseAlongPath(canvas.Strokes, span.Path, shape, span.Coarse);
        }
        if (!erased)
            return;
        InkStrokeEraserUtil.SplitLongInkStrokes(canvas.Strokes, MaxPointsPerStroke);
        _adapter()?.ClearActiveDrawingTracking();
    }
}
