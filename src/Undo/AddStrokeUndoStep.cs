using System.Windows.Ink;

namespace CalmeFen.Undo;

/// <summary>One stroke added to the main canvas: undo removes it, redo adds it back.</summary>
internal sealed class AddStrokeUndoStep : IUndoStep
{
    public Stroke Stroke { get; }

    public AddStrokeUndoStep(Stroke stroke)
    {
        Stroke = stroke;
    }
}
