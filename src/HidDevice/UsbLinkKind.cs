namespace CalmeFen.HidDevice;

/// <summary>
/// Stored as a byte; Unspecified is the default value.
/// </summary>
public enum UsbLinkKind : byte
{
    Unspecified,
    Wired,
    Wireless,
    /// <summary>The two USB paths of one board (same serial): the one that answers first, and the other.</summary>
    Upstream,
    Downstream,
}
