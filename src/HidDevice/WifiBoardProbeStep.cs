/*
 * Transports for probing a Wi-Fi board: USB, Bluetooth and LAN.
 */
namespace CalmeFen.HidDevice;

public enum WifiBoardProbeStep
{
    Usb,
    Bluetooth,
    Lan,
}
