using System.Collections.Generic;
using System.Windows.Ink;
using CalmeFen.Ink;
using CalmeFen.PageImages;

namespace CalmeFen.Undo;

/// <summary>
/// Bring-to-front of selected strokes: the main canvas strokes before and after the reorder, and
/// the page images when foreground images were demoted below the ink (both null otherwise).
/// </summary>
internal sealed class StrokesBringToFrontUndoStep : IUndoStep
{
    private readonly List<Stroke> _strokeUndo;
    private readonly List<Stroke> _strokeRedo;
    private readonly List<PageImageItem>? _imageUndo;
    private readonly List<PageImageItem>? _imageRedo;

    public int PageIndex { get; }
    public IReadOnlyList<Stroke> StrokeUndoSnapshot => _strokeUndo;
    public IReadOnlyList<Stroke> StrokeRedoSnapshot => _strokeRedo;
    public IReadOnlyList<PageImageItem>? ImageUndoSnapshot => _imageUndo;
    public IReadOnlyList<PageImageItem>? ImageRedoSnapshot => _imageRedo;

    public StrokesBringToFrontUndoStep(
        int pageIndex,
        List<Stroke> strokeUndo,
        List<Stroke> strokeRedo,
        List<PageImageItem>? imageUndo,
        List<PageImageItem>? imageRedo)
    {
        PageIndex = pageIndex;
        _strokeUndo = strokeUndo;
        _strokeRedo = strokeRedo;
        _imageUndo = imageUndo;
        _imageRedo = imageRedo;
    }

    public void ScaleSnapshotStrokes(double scaleX, double scaleY, HashSet<Stroke> visited)
    {
        InkCanvasStrokeCoordinateScaler.ScaleStrokes(_strokeUndo, scaleX, scaleY, visited);
        InkCanvasStrokeCoordinateScaler.ScaleStrokes(_strokeRedo, scaleX, scaleY, visited);
    }

    public void ScaleSnapshotImages(double scaleX, double scaleY)
    {
        if (_imageUndo != null)
            PageImageItem.ScaleGeometry(_imageUndo, scaleX, scaleY);
        if (_imageRedo != null && !ReferenceEquals(_imageUndo, _imageRedo))
            PageImageItem.ScaleGeometry(_imageRedo, scaleX, scaleY);
    }
}
