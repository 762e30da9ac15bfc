namespace CalmeFen.HidDevice;

/// <summary>
/// What the program knows about one board entry, whatever its link (USB HID path, "BLE:" or
/// "WIFI:" path). Sizes are in mm, checksums are the touch firmware's (Checksum) and the radio
/// module's (FirmwareChecksum); HardwareVerified is null until the verify command has run.
/// </summary>
public sealed class HidDeviceInfo
{
    public string DevicePath { get; set; } = string.Empty;

    public string ProductName { get; set; } = string.Empty;

    public ushort VendorId { get; set; }

    public ushort ProductId { get; set; }

    public ushort VersionNumber { get; set; }

    public string UsbSerial { get; set; } = string.Empty;

    public bool IsConnected { get; set; }

    public UsbLinkKind LinkKind { get; set; }

    public bool InputPaused { get; set; }

    public int WidthMm { get; set; }

    public int HeightMm { get; set; }

    public ushort Checksum { get; set; }

    public ushort FirmwareChecksum { get; set; }

    public string? DeviceDesc { get; set; }

    public bool? HardwareVerified { get; set; }

    public WbCollaborativeInfo? CollaborativeInfo { get; set; }

    /// <summary>Whether the board's C3 Wi-Fi module answered ready; null until asked.</summary>
    public bool? C3Ready { get; set; }

    public bool C3ReadyKnown => C3Ready.HasValue;

    public int? BleRssiDbm { get; set; }

    public int? BleLinkAvgRttMs { get; set; }

    public string? BleLinkQualityLabel { get; set; }

    public int? WifiRssiDbm { get; set; }

    public string? WifiSsid { get; set; }

    /// <summary>A wireless entry for a board that is also connected over USB: shown, not inked.</summary>
    public bool SuppressTouchAsUsbDuplicate { get; set; }

    /// <summary>
    /// The Wi-Fi module state of a USB board: Unsupported without a C3 module, Connected when the
    /// same board (same touch checksum) is also live over Wi-Fi in <paramref name="all"/>, Ready
    /// when the module reported ready, else NotReady.
    /// </summary>
    public UsbWifiCardStatus GetUsbWifiCardStatus(IReadOnlyList<HidDeviceInfo>? all)
    {
        if (CollaborativeInfo?.WirelessKind != XsWirelessKind.C3)
            return UsbWifiCardStatus.Unsupported;
        if (Checksum != 0 && all != null)
        {
            foreach (var other in all)
            {
                if (other.IsConnected && other.Checksum == Checksum
                    && WifiDeviceManager.IsWifiDevicePath(other.DevicePath))
                    return UsbWifiCardStatus.Connected;
            }
        }

        return C3Ready == true ? UsbWifiCardStatus.Ready : UsbWifiCardStatus.NotReady;
    }
}
