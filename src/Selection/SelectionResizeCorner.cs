/*
 * Corners of a selection box that a resize handle can drag.
 */
namespace CalmeFen.Selection;

internal enum SelectionResizeCorner
{
    TL,
    TR,
    BL,
    BR,
}
