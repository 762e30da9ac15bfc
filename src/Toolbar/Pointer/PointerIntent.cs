/*
 * How a pointer contact is classified: ink, core taps and drags, toolbar clicks, flyouts or
 * chrome.
 */
namespace CalmeFen.Toolbar.Pointer;

public enum PointerIntent
{
    None,
    Ink,
    CoreTap,
    CoreDrag,
    PetalClick,
    ClassicToolbarClick,
    Flyout,
    RulerChrome,
    IconEllipseGesture,
    Chrome,
}
