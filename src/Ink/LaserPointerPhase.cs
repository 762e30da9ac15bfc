/*
 * Byte-sized phase of a laser pointer contact: down, move or up.
 */
namespace CalmeFen.Ink;

internal enum LaserPointerPhase : byte
{
    Down,
    Move,
    Up,
}
