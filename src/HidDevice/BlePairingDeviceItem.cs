/*
 * Holds one pairing candidate for the settings pairing sub-list. It carries an immutable address,
 * name, optional RSSI and optional device id, and also gives the address as twelve uppercase hex
 * digits, or a dash when the address is zero.
 */
namespace CalmeFen.HidDevice;

/// <summary>
/// 设置菜单「配对」子列表中的配对候选设备。
/// </summary>
public sealed class BlePairingDeviceItem
{
    /// <summary>
    /// 初始化配对候选设备。
    /// </summary>
    public BlePairingDeviceItem(ulong bluetoothAddress, string name, short? rssiDbm = null, string? deviceId = null)
    {
        // No validation is done: a zero address or empty name is stored as given, and a zero
        // address later displays as "—".
        BluetoothAddress = bluetoothAddress;
        Name = name;
        RssiDbm = rssiDbm;
        DeviceId = deviceId;
    }

    /// <summary>蓝牙地址。</summary>
    public ulong BluetoothAddress { get; }

    /// <summary>设备名。</summary>
    public string Name { get; }

    /// <summary>RSSI，无则 null。</summary>
    public short? RssiDbm { get; }

    /// <summary>WinRT 设备 ID，可能为空。</summary>
    public string? DeviceId { get; }

    /// <summary>展示用蓝牙地址。</summary>
    public string AddressDisplay => BluetoothAddress != 0
        ? $"{BluetoothAddress:X12}"
        : "—";
}
