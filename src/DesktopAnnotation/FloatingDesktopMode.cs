/*
 * Tool modes of floating desktop annotation: select, pen or eraser.
 */
namespace CalmeFen.DesktopAnnotation;

public enum FloatingDesktopMode
{
    Select,
    Pen,
    Eraser,
}
