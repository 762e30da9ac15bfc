using System.Collections.Generic;
using CalmeFen.PageTexts;

namespace CalmeFen.Undo;

/// <summary>
/// The text boxes of one page before and after an edit. The lists are kept as passed; callers
/// hand in clones.
/// </summary>
internal sealed class PageTextsSnapshotUndoStep : IUndoStep
{
    private readonly List<PageTextItem> _undoState;
    private readonly List<PageTextItem> _redoState;

    public int PageIndex { get; }
    public IReadOnlyList<PageTextItem> UndoSnapshot => _undoState;
    public IReadOnlyList<PageTextItem> RedoSnapshot => _redoState;

    public PageTextsSnapshotUndoStep(int pageIndex, List<PageTextItem> undoState, List<PageTextItem> redoState)
    {
        PageIndex = pageIndex;
        _undoState = undoState;
        _redoState = redoState;
    }

    public void ScaleSnapshotTexts(double scaleX, double scaleY)
    {
        PageTextItem.ScaleGeometry(_undoState, scaleX, scaleY);
        if (!ReferenceEquals(_undoState, _redoState))
            PageTextItem.ScaleGeometry(_redoState, scaleX, scaleY);
    }
}
