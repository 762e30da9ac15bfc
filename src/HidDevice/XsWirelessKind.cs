/*
 * Byte-sized wireless link kind: none, C3 or passthrough.
 */
namespace CalmeFen.HidDevice;

public enum XsWirelessKind : byte
{
    None,
    C3,
    Passthrough,
}
