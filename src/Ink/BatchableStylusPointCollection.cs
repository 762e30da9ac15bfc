using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>
/// A stroke's point collection that can hold back its change notifications: between
/// <see cref="BeginBatch"/> and <see cref="EndBatch"/> the points are added at once, and the
/// stroke hears one Changed (one geometry rebuild) for the whole batch.
/// </summary>
internal sealed class BatchableStylusPointCollection : StylusPointCollection
{
    private int _batchDepth;
    private bool _changedInBatch;

    public BatchableStylusPointCollection(StylusPointCollection source)
        : base(source.Description, Math.Max(1, source.Count))
    {
        foreach (var p in source)
            Add(p);
    }

    public void BeginBatch() => _batchDepth++;

    /// <summary>Ends a batch; the outermost end raises the held-back Changed, if any.</summary>
    public void EndBatch()
    {
        if (_batchDepth == 0 || --_batchDepth > 0)
            return;
        if (_changedInBatch)
        {
            _changedInBatch = false;
            base.OnChanged(EventArgs.Empty);
        }
    }

    protected override void OnChanged(EventArgs e)
    {
        if (_batchDepth > 0)
        {
            _changedInBatch = true;
            return;
        }

        base.OnChanged(e);
    }
}
