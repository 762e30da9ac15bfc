/*
 * Lets HID pointer input, in screen coordinates, be fed to a visible snipping overlay.
 */
using Point = System.Windows.Point;

namespace CalmeFen.Snipping;

internal interface ISnippingOverlayHidTarget
{
    bool IsSnippingOverlayVisible { get; }

    void FeedHidPointer(int contactId, Point screenPoint, bool isPressed);

    void NotifyHostViewTransformChanged();
}
