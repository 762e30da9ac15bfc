/*
 * States of a snip selection: idle, dragging, confirmed, moving or resizing.
 */
namespace CalmeFen.Snipping;

internal enum SnippingPhase
{
    Idle,
    Dragging,
    Confirmed,
    MoveSelection,
    ResizeSelection,
}
