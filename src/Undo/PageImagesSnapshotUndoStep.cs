using System.Collections.Generic;
using CalmeFen.PageImages;

namespace CalmeFen.Undo;

/// <summary>
/// The image list of one page before and after an edit. The lists are kept as passed; callers
/// hand in clones.
/// </summary>
internal sealed class PageImagesSnapshotUndoStep : IUndoStep
{
    private readonly List<PageImageItem> _undoState;
    private readonly List<PageImageItem> _redoState;

    public int PageIndex { get; }
    public IReadOnlyList<PageImageItem> UndoSnapshot => _undoState;
    public IReadOnlyList<PageImageItem> RedoSnapshot => _redoState;

    public PageImagesSnapshotUndoStep(int pageIndex, List<PageImageItem> undoState, List<PageImageItem> redoState)
    {
        PageIndex = pageIndex;
        _undoState = undoState;
        _redoState = redoState;
    }

    public void ScaleSnapshotImages(double scaleX, double scaleY)
    {
        PageImageItem.ScaleGeometry(_undoState, scaleX, scaleY);
        // A list given as both sides is scaled once.
        if (!ReferenceEquals(_undoState, _redoState))
            PageImageItem.ScaleGeometry(_redoState, scaleX, scaleY);
    }
}
