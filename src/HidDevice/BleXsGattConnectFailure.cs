/*
 * Reasons a BLE GATT connection can fail, with None meaning no failure.
 */
namespace CalmeFen.HidDevice;

internal enum BleXsGattConnectFailure
{
    None,
    Timeout,
    AccessDenied,
    ServiceNotFound,
    Unreachable,
    NotifyFailed,
    Other,
}
