/*
 * Snip corner being resized, or None when no corner is grabbed.
 */
namespace CalmeFen.Snipping;

internal enum SnippingResizeCorner
{
    None,
    TL,
    TR,
    BL,
    BR,
}
