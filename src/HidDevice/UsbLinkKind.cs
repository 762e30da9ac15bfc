namespace CalmeFen.HidDevice;

/// <summary>
/// Stored as a byte; Unspecified is the default value.
/// </summary>
public enum UsbLinkKind : byte
{
    Unspecified,
    Wired,
    Wireless,
}
