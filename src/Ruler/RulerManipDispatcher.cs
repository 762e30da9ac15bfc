/*
 * Holds one static callback that starts a ruler or triangle manipulation for a window point and
 * contact. TryBeginFromWindowPoint returns false until SetBeginHandler is called, and a later call
 * replaces the handler.
 */
using System.Windows;
using System.Windows.Input;

namespace CalmeFen.Ruler;

/// <summary>Hit-tests manip tools and begins touch ruler/triangle manipulation before RTS hot-zone takeover.</summary>
internal static class RulerManipDispatcher
{
    public delegate bool BeginManipHandler(Point posInWindow, int contactId, StylusDevice? stylus, TouchDevice? touch);

    private static BeginManipHandler? _beginHandler;

    public static void SetBeginHandler(BeginManipHandler handler) => _beginHandler = handler;

    public static bool TryBeginFromWindowPoint(
        Window window,
        Point posInWindow,
        int contactId,
        StylusDevice? stylus,
        TouchDevice? touch)
    {
        return _beginHandler?.Invoke(posInWindow, contactId, stylus, touch) ?? false;
    }
}
