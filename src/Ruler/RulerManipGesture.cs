/*
 * Ruler gestures: move, rotate, resize, sweep drawing, or dragging either ray.
 */
namespace CalmeFen.Ruler;

internal enum RulerManipGesture
{
    Move,
    Rotate,
    ResizeLength,
    ResizeUniform,
    ResizeRadius,
    SweepDraw,
    DragRay1,
    DragRay2,
}
