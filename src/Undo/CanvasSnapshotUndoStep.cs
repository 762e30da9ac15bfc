/*
 * Undo step that holds whole-canvas stroke lists for before and after an action, tagged with a
 * canvas kind (default Main). Scaling rewrites the strokes of both lists through a visited set
 * shared with the caller.
 */
using System.Collections.Generic;
using System.Windows.Ink;
using CalmeFen.Ink;

namespace CalmeFen.Undo;

/// <summary>
/// 全畫布快照：保存 Undo 與 Redo 兩側的 Stroke 清單。
/// </summary>
internal sealed class CanvasSnapshotUndoStep : IUndoStep
{
    private readonly List<Stroke> _undoState;
    private readonly List<Stroke> _redoState;

    public SnapshotCanvasKind Kind { get; }
    public IReadOnlyList<Stroke> UndoSnapshot => _undoState;
    public IReadOnlyList<Stroke> RedoSnapshot => _redoState;

    public CanvasSnapshotUndoStep(
        List<Stroke> undoState,
        List<Stroke> redoState,
        SnapshotCanvasKind kind = SnapshotCanvasKind.Main)
    {
        // The lists are stored as given, not copied, so later changes by the caller show through
        // the snapshots.
        _undoState = undoState;
        _redoState = redoState;
        Kind = kind;
    }

    public void ScaleSnapshotStrokes(
        double scaleX,
        double scaleY,
        HashSet<Stroke> visited)
    {
        // The same visited set is passed for both lists, so a stroke in both lists reaches the
        // scaler with one shared set.
        InkCanvasStrokeCoordinateScaler.ScaleStrokes(_undoState, scaleX, scaleY, visited);
        InkCanvasStrokeCoordinateScaler.ScaleStrokes(_redoState, scaleX, scaleY, visited);
    }
}
