/*
 * Keeps undo and redo history as two linked lists whose first node is the top. Push records a new
 * action, clears redo and trims undo to MaxUndoSteps by dropping the oldest steps. Callers pop
 * from one stack and move the step with PushToRedo or PushToUndo, which neither clear nor trim.
 * The class also scales snapshot steps in place, collects strokes held by canvas snapshots, and
 * removes AddStrokeUndoStep entries for given strokes.
 */
using System.Collections.Generic;
using System.Windows.Ink;

namespace CalmeFen.Undo;

/// <summary>
/// 多步 Undo/Redo。以 Push / TryPopUndo / TryPopRedo 操作棧，本身無 UI 依賴。
/// </summary>
internal sealed class UndoController
{
    /// <summary>
    /// The limit is enforced only in Push; PushToUndo can grow the stack past it.
    /// </summary>
    public const int MaxUndoSteps = 50;

    private readonly LinkedList<IUndoStep> _undo = new();
    private readonly LinkedList<IUndoStep> _redo = new();

    public int UndoCount => _undo.Count;
    public int RedoCount => _redo.Count;

    public void Push(IUndoStep step)
    {
        // A new action makes the redo branch invalid.
        _redo.Clear();
        // AddFirst puts the new step on top, so Trim removes from the end, where the oldest step
        // is.
        _undo.AddFirst(step);
        Trim();
    }

    public bool TryPopUndo(out IUndoStep step)
    {
        if (_undo.Count == 0)
        {
            // Gives null! together with false, so callers must check the return value before using
            // the step.
            step = null!;
            return false;
        }
        step = _undo.First!.Value;
        _undo.RemoveFirst();
        return true;
    }

    public bool TryPopRedo(out IUndoStep step)
    {
        if (_redo.Count == 0)
        {
            step = null!;
            return false;
        }
        step = _redo.First!.Value;
        _redo.RemoveFirst();
        return true;
    }

    /// <summary>
    /// Neither method clears or trims, which lets steps move between the stacks during undo and
    /// redo.
    /// </summary>
    public void PushToRedo(IUndoStep step) => _redo.AddFirst(step);
    public void PushToUndo(IUndoStep step) => _undo.AddFirst(step);
    public void ClearAll()
    {
        _undo.Clear();
        _redo.Clear();
    }
    public void ClearRedo() => _redo.Clear();

    /// <summary>將 Undo/Redo 棧內所有快照一併縮放。</summary>
    public void ScaleAllSnapshots(
        double scaleX,
        double scaleY,
        HashSet<Stroke> visited)
    {
        ScaleStack(_undo, scaleX, scaleY, visited);
        ScaleStack(_redo, scaleX, scaleY, visited);
    }

    /// <summary>蒐集所有畫布快照內的 Stroke（Undo 與 Redo 兩側）。</summary>
    internal void CollectSnapshotStrokes(List<Stroke> into)
    {
        void Collect(LinkedList<IUndoStep> stack)
        {
            foreach (var s in stack)
            {
                // Only CanvasSnapshotUndoStep contributes. A stroke held by several snapshots is
                // added once per occurrence, and the into list is not cleared first.
                if (s is CanvasSnapshotUndoStep cs)
                {
                    into.AddRange(cs.UndoSnapshot);
                    into.AddRange(cs.RedoSnapshot);
                }
            }
        }
        Collect(_undo);
        Collect(_redo);
    }

    private static void ScaleStack(
        LinkedList<IUndoStep> stack,
        double scaleX,
        double scaleY,
        HashSet<Stroke> visited)
    {
        foreach (var s in stack)
        {
            // Step types are matched one by one. Any type not listed is left unscaled, and a
            // bring-to-front step scales both its strokes and its images.
            if (s is CanvasSnapshotUndoStep cs)
            {
                cs.ScaleSnapshotStrokes(scaleX, scaleY, visited);
            }
            else if (s is StrokesBringToFrontUndoStep bf)
            {
                bf.ScaleSnapshotStrokes(scaleX, scaleY, visited);
                bf.ScaleSnapshotImages(scaleX, scaleY);
            }
            else if (s is PageImagesSnapshotUndoStep im)
            {
                im.ScaleSnapshotImages(scaleX, scaleY);
            }
            else if (s is PageTextsSnapshotUndoStep tx)
            {
                tx.ScaleSnapshotTexts(scaleX, scaleY);
            }
        }
    }

    /// <summary>
    /// 從 Undo/Redo 堆疊中移除新增了指定 Stroke 的 AddStrokeUndoStep 紀錄。
    /// </summary>
    public void FilterRemoveAddStrokes(IReadOnlyCollection<Stroke> toRemove)
    {
        if (toRemove == null || toRemove.Count == 0) return;
        // Uses the input directly if it is already a HashSet; otherwise it copies it into one for
        // fast Contains lookups.
        var hs = toRemove as HashSet<Stroke> ?? new HashSet<Stroke>(toRemove);
        FilterStack(_undo, hs);
        FilterStack(_redo, hs);
    }

    private static void FilterStack(LinkedList<IUndoStep> stack, HashSet<Stroke> toRemove)
    {
        if (stack.Count == 0) return;
        var node = stack.First;
        while (node != null)
        {
            // Next is read before Remove, because removing detaches the node and its Next becomes
            // null.
            var next = node.Next;
            if (node.Value is AddStrokeUndoStep ast && toRemove.Contains(ast.Stroke))
                stack.Remove(node);
            node = next;
        }
    }

    private void Trim()
    {
        // For example, 51 steps after a Push lose only the single oldest one.
        while (_undo.Count > MaxUndoSteps)
            _undo.RemoveLast();
    }
}
