/*
 * Ink tools on the board: pen, highlighter and laser.
 */
namespace CalmeFen.Ink;

internal enum BoardInkTool
{
    Pen,
    Highlighter,
    Laser,
}
