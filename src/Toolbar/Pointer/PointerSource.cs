/*
 * Origin of a pointer: stylus, touch, real mouse or promoted mouse.
 */
namespace CalmeFen.Toolbar.Pointer;

public enum PointerSource
{
    Unknown,
    Stylus,
    Touch,
    RealMouse,
    PromotedMouse,
}
