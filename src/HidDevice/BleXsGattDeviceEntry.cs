/*
 * Holds one scanned device's id, name and Bluetooth address, and builds a label for display.
 */
using Microsoft.Win32;
using Windows.Devices.Enumeration;
using Windows.Foundation;

namespace CalmeFen.HidDevice;

/// <summary>用於顯示 / 選用的 XS 掃描結果（依藍牙 MAC 唯一）。</summary>
public sealed class BleXsGattDeviceEntry
{
    public BleXsGattDeviceEntry(string deviceId, string name, ulong bluetoothAddress)
    {
        DeviceId = deviceId;
        Name = name;
        BluetoothAddress = bluetoothAddress;
    }

    public string DeviceId { get; }
    public string Name { get; }
    public ulong BluetoothAddress { get; }

    /// <summary>
    /// Address 0x1A2B3C4D5E6F with a blank name gives "BLE 1A2B3C4D5E6F"; a non-blank name is shown
    /// first with the address in parentheses.
    /// </summary>
    public string DisplayLabel =>
        string.IsNullOrWhiteSpace(Name)
            ? $"BLE {BluetoothAddress:X12}"
            : $"{Name}  ({BluetoothAddress:X12})";
}
