/*
 * Choice between releasing only opened BLE links, or opened or existing ones.
 */
namespace CalmeFen.HidDevice;

public enum WifiBoardBleRelease
{
    OpenedOnly,
    OpenedOrExisting,
}
