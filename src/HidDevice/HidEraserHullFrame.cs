namespace CalmeFen.HidDevice;

/// <summary>
/// The outline (convex hull) a board reports for a large eraser contact; a frame with Pressed false
/// ends that contact.
/// </summary>
public sealed class HidEraserHullFrame
{
    public int ContactId { get; init; }

    public bool Pressed { get; init; }

    public HidTouchPoint[] Vertices { get; init; } = Array.Empty<HidTouchPoint>();
}
