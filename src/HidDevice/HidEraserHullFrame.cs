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

    /// <summary>The same hull under another contact id (vertices carry the id too).</summary>
    public HidEraserHullFrame WithContactId(int contactId)
        => new()
        {
            ContactId = contactId,
            Pressed = Pressed,
            Vertices = Array.ConvertAll(Vertices, v => new HidTouchPoint(contactId, v.IsPressed,
                v.NormalizedX, v.NormalizedY, v.Width, v.Height, v.Pressure)),
        };
}
