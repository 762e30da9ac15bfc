/*
 * Holds the callbacks and value arguments for the floating icon ellipse gesture. A press passes
 * the contact id, both positions, the capture target and the device; a move passes only the id and
 * the window position. The other callbacks signal drag start, drag end, tap toggle and capture
 * release.
 */
using System;
using System.Windows;
using System.Windows.Input;

namespace CalmeFen.Toolbar.Pointer;

/// <summary>浮動圖示橢圓手勢的派發回呼集合。</summary>
public sealed class FloatingIconEllipseDispatchSink
{
    /// <summary>
    /// Every callback except CaptureTarget is required, so it must be set in the object
    /// initializer.
    /// </summary>
    public required Action<FloatingIconEllipsePressArgs> BeginPress { get; init; }
    public required Action<FloatingIconEllipseMoveArgs> DragMove { get; init; }
    public required Action DragBegin { get; init; }
    public required Action DragEnd { get; init; }
    public required Action TapToggle { get; init; }
    public required Action ReleaseCapture { get; init; }
    /// <summary>指標截獲目標；可為 null。</summary>
    public UIElement? CaptureTarget { get; init; }
}

public readonly struct FloatingIconEllipsePressArgs
{
    public int ContactId { get; init; }
    public Point PosInWindow { get; init; }
    /// <summary>
    /// Measured relative to the ellipse, unlike PosInWindow.
    /// </summary>
    public Point PosInIconEllipse { get; init; }
    public UIElement CaptureTarget { get; init; }
    /// <summary>
    /// Both Stylus and Touch are nullable, so a press may carry either device or neither.
    /// </summary>
    public StylusDevice? Stylus { get; init; }
    public TouchDevice? Touch { get; init; }
}

public readonly struct FloatingIconEllipseMoveArgs
{
    public int ContactId { get; init; }
    public Point PosInWindow { get; init; }
}
