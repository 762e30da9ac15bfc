/*
 * What a too-small drag does: cancel, or count as a tap without capture.
 */
namespace CalmeFen.Snipping;

internal enum SnippingTinyDragEmptyBehavior
{
    Cancel,
    TapWithoutCapture,
}
