namespace CalmeFen.Undo;

/// <summary>
/// One entry on the undo and redo stacks of <see cref="UndoController"/>. The steps only carry the
/// state before and after an edit; the window applies them by their concrete type.
/// </summary>
internal interface IUndoStep
{
}
