namespace CalmeFen.HidDevice;

/// <summary>
/// Exposes a read-only flag with no initializer or static constructor, so it is always false.
/// </summary>
internal static class C3Wireless
{
    public static readonly bool Enabled;
}
