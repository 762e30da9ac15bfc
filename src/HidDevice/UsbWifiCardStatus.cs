/*
 * Readiness of a USB Wi-Fi card: not ready, ready, connected or unsupported.
 */
namespace CalmeFen.HidDevice;

public enum UsbWifiCardStatus
{
    NotReady,
    Ready,
    Connected,
    Unsupported,
}
