/*
 * Hardware pen kind of a stylus: none, small pen or large pen.
 */
namespace CalmeFen.Ink;

public enum StylusHardwarePenKind
{
    None,
    SmallPen,
    LargePen,
}
