/*
 * Defines the XS GATT constants and timeouts, the "BLE:" device-path convention, and the
 * RSSI-to-icon and RSSI-to-colour mappings. It also discovers and connects to XS devices through
 * WinRT. Discovery tries three selectors in turn (connected, paired, then by device name) and
 * stops at the first stage that yields entries. Scanning tries the cached device first, then
 * connects to each entry by address with a device-id fallback. Process-wide static cache fields
 * record the last device reached. Successful connects and seeding fill them, and they are cleared
 * when discovery finds nothing. Cached reconnects and CachedDevicePath depend on that cache being
 * filled first.
 */
using System;
using System.Buffers;
using System.Buffers.Binary;
using System.Collections.Generic;
using System.Net.NetworkInformation;
using System.Threading;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Task = System.Threading.Tasks.Task;

namespace CalmeFen.HidDevice;

/// <summary>XS BLE GATT UUID 常量。</summary>
public static class BleXsGattConstants
{
    /// <summary>
    /// Identifiers of the XS GATT service and of its command and response characteristics.
    /// </summary>
    public static readonly Guid ServiceUuid = Guid.Parse("1101aa00-0000-1000-8000-00805f9b34fb");
    public static readonly Guid CommandCharacteristicUuid = Guid.Parse("1101aa01-0000-1000-8000-00805f9b34fb");
    public static readonly Guid ResponseCharacteristicUuid = Guid.Parse("1101aa02-0000-1000-8000-00805f9b34fb");
    public const int PacketLength = 64;
    public const byte ReportId = 0xFD;
    public const string DefaultDeviceName = "Squarecun";

    /// <summary>BLE 固件无 USB VID/PID，与 USB 设备区分的合成身份。</summary>
    public const ushort VendorId = 0x1101;
    public const ushort ProductId = 0x0060;

    /// <summary>GATT 冷扫描查询命令时使用的短超时（毫秒）。</summary>
    public const int ScanCommandTimeoutMs = 2000;

    /// <summary>BLE 连接 GATT 超时（毫秒）。</summary>
    public const int ConnectTimeoutMs = 8000;

    /// <summary>厂商扫描触发的非连接配对连接超时（毫秒）。</summary>
    public const int TouchScanConnectTimeoutMs = 8000;

    /// <summary>强制释放链路前等待 BLE 链路空闲的超时（毫秒）。</summary>
    public const int TouchForceReleaseLinkWaitMs = 2500;

    /// <summary>厂商扫描枚举配对设备的等待超时（毫秒）。</summary>
    public const int FindAllTimeoutMs = 4000;

    /// <summary>厂商扫描枚举配对设备的快速等待超时（毫秒）。</summary>
    public const int QuickDiscoverTimeoutMs = 1200;

    /// <summary>触摸重连的连接超时（毫秒）。</summary>
    public static int TouchReconnectConnectTimeoutMs => 20500;

    /// <summary>TouchReconnect 遇 READY 后再短等，避开扫描与连接竞态。</summary>
    public const int TouchAdvReadyReconnectDelayMs = 2000;

    /// <summary>同一 BLE 栈断连后、Windows 报断时再短暂等待。</summary>
    public const int BleStackDisconnectCommandTimeoutMs = 800;

    /// <summary>Windows 未报断时再短暂等待（BLE 常需 1–3 秒）。</summary>
    public const int BleStackDisconnectOsWaitMs = 2000;

    /// <summary>单次 BLE 连接耗时超过此阈值视为链路质量差。</summary>
    public const int TouchSlowConnectMs = 1000;

    /// <summary>单次枚举 GATT 特征超过此阈值视为链路质量差。</summary>
    public const int TouchSlowGetCharacteristicsMs = 650;

    /// <summary>复检探测命令次数。</summary>
    public const int TouchCommandProbeCount = 10;

    /// <summary>连续探测命令之间的间隔（毫秒）。</summary>
    public const int TouchCommandProbeSettleDelayMs = 500;

    /// <summary>慢连接时在探测前额外等待的 BLE 链路稳定时间（毫秒）。</summary>
    public const int TouchCommandProbeSlowBindExtraSettleMs = 400;

    /// <summary>探测通过所允许的最大平均 RTT（毫秒）。</summary>
    public const int TouchCommandProbeMaxAvgRttMs = 32;

    /// <summary>
    /// Timeout for a single probe command, in milliseconds.
    /// </summary>
    public const int TouchCommandProbeTimeoutMs = 2000;

    /// <summary>
    /// Upper bounds of average RTT for the excellent and good link-quality bands. The excellent
    /// band reuses the 32 ms probe pass limit, so "good" covers 33–45 ms.
    /// </summary>
    public const int LinkQualityExcellentMaxAvgRttMs = TouchCommandProbeMaxAvgRttMs;
    public const int LinkQualityGoodMaxAvgRttMs = 45;

    /// <summary>
    /// Reason text attached to periodic link-quality notifications.
    /// </summary>
    public const string LinkQualityNotifyReason = "BLE link quality periodic";

    /// <summary>配对已取得 id 但连接时服务未就绪时的重试次数。</summary>
    public const int ConnectServiceRetryCount = 10;

    /// <summary>
    /// Delay between service retries: 10 retries × 300 ms adds up to about 3 s of waiting beyond
    /// the connect attempts themselves.
    /// </summary>
    public const int ConnectServiceRetryDelayMs = 300;

    /// <summary>BLE 设备路径前缀（DevicePath = "BLE:" + WinRT DeviceId）。</summary>
    public const string DevicePathPrefix = "BLE:";

    /// <summary>
    /// This is a case-insensitive prefix test. Null or empty paths are not BLE, and "ble:..." also
    /// counts as BLE.
    /// </summary>
    public static bool IsBleDevicePath(string? devicePath)
        => !string.IsNullOrEmpty(devicePath)
           && devicePath.StartsWith(DevicePathPrefix, StringComparison.OrdinalIgnoreCase);

    // Bars: green ≥ −50 dBm, amber −51…−75, red < −75.
    private static readonly System.Windows.Media.SolidColorBrush WifiRssiGreen = Freeze(0x1B, 0x8A, 0x3E);
    /// <summary>
    /// Frozen shared brushes for the colour bands used by WifiRssiBrush.
    /// </summary>
    private static readonly System.Windows.Media.SolidColorBrush WifiRssiAmber = Freeze(0xC4, 0x8A, 0x00);
    private static readonly System.Windows.Media.SolidColorBrush WifiRssiRed = Freeze(0xD1, 0x34, 0x38);

    /// <summary>RSSI 转信号图标（cellular_data_4…cellular_data_1）；无 RSSI 时为 cellular_off。</summary>
    public static string RssiToSignalGlyph(int? rssiDbm)
    {
        // A missing reading maps to the off glyph rather than to the weakest bars.
        if (!rssiDbm.HasValue)
            return "cellular_off";
        var r = rssiDbm.Value;
        // The bounds are inclusive and checked from strongest down. For example, -60 fails -55 but
        // passes -65, giving cellular_data_3; -80 fails every test and gives cellular_data_1.
        if (r >= -55)
            return "cellular_data_4";
        if (r >= -65)
            return "cellular_data_3";
        if (r >= -75)
            return "cellular_data_2";
        return "cellular_data_1";
    }

    /// <summary>无线 RSSI 转信号图标（wifi_4…wifi_1）；未知时按最弱格 wifi_1。</summary>
    public static string RssiToWifiGlyph(int? rssiDbm)
    {
        if (!rssiDbm.HasValue)
            return "wifi_1";
        var r = rssiDbm.Value;
        // Uses the same -55/-65/-75 bands as the cellular glyph, so both icons show the same bar
        // count for one reading.
        if (r >= -55)
            return "wifi_4";
        if (r >= -65)
            return "wifi_3";
        if (r >= -75)
            return "wifi_2";
        return "wifi_1";
    }

    /// <summary>RSSI 对应的前景色刷（绿/琥珀/红）；无 RSSI 时返回 null 以使用主题 Fg。</summary>
    public static System.Windows.Media.Brush? WifiRssiBrush(int? rssiDbm)
    {
        if (!rssiDbm.HasValue)
            return null;
        var r = rssiDbm.Value;
        // The colour bands differ from the glyph bands. For example, -52 dBm shows four bars (≥
        // -55) but is amber, since green starts only at -50.
        if (r >= -50)
            return WifiRssiGreen;
        if (r >= -75)
            return WifiRssiAmber;
        return WifiRssiRed;
    }

    private static System.Windows.Media.SolidColorBrush Freeze(byte r, byte g, byte b)
    {
        var brush = new System.Windows.Media.SolidColorBrush(System.Windows.Media.Color.FromRgb(r, g, b));
        // A frozen brush is read-only, which lets these static instances be used from any WPF
        // thread.
        brush.Freeze();
        return brush;
    }

    /// <summary>
    /// 从 DevicePath 提取 WinRT DeviceId（DevicePath = "BLE:" + DeviceId）。
    /// </summary>
    public static string BleWinRtIdFromPath(string devicePath)
        => devicePath.Substring(DevicePathPrefix.Length);
}

/// <summary>
/// 通过 WinRT BluetoothLEDevice 扫描并（任选）连接到 XS BLE 设备。
/// 优先使用最近一次成功连接的缓存。
/// </summary>
public static class BleXsGattDeviceScanner
{
    // Cache last successful scan so UI can derive name for the active BLE:<id> path.
    private static string? _cachedDeviceId;
    /// <summary>
    /// Zero means no address is known. This field, _cachedDeviceId and _cachedName together
    /// describe the last device reached.
    /// </summary>
    private static ulong _cachedBluetoothAddress;
    private static string _cachedName = string.Empty;

    /// <summary>
    /// A target exists when either an address or a device id is known; a cached name alone does not
    /// count.
    /// </summary>
    internal static bool HasCachedTouchTarget => _cachedBluetoothAddress != 0 || !string.IsNullOrEmpty(_cachedDeviceId);
    internal static ulong CachedBluetoothAddress => _cachedBluetoothAddress;
    internal static string? CachedDeviceId => _cachedDeviceId;

    /// <summary>
    /// Falls back to the default device name when no name has been cached.
    /// </summary>
    internal static string CachedDisplayName
        => _cachedName.Length > 0 ? _cachedName : BleXsGattConstants.DefaultDeviceName;

    /// <summary>
    /// Returns null when no device id is cached, even if an address is known.
    /// </summary>
    internal static string? CachedDevicePath
        => !string.IsNullOrEmpty(_cachedDeviceId) ? BleXsGattConstants.DevicePathPrefix + _cachedDeviceId : null;

    internal static string CacheDebugSummary()
        => $"addr=0x{_cachedBluetoothAddress:X12} id={_cachedDeviceId ?? "null"} name={(_cachedName.Length > 0 ? _cachedName : "null")}";

    /// <summary>
    /// Fills a missing address from the cached address first, and only then by parsing the entry's
    /// device id. An entry that already has a nonzero address is returned unchanged, and a new
    /// entry is built rather than the input being altered.
    /// </summary>
    internal static BleXsGattDeviceEntry EnrichEntryAddress(BleXsGattDeviceEntry entry)
    {
        if (entry.BluetoothAddress != 0)
            return entry;
        var address = _cachedBluetoothAddress;
        if (address == 0 && !string.IsNullOrEmpty(entry.DeviceId))
            address = BleXsGattClient.ParseMacFromDeviceId(entry.DeviceId);
        return address != 0
            ? new BleXsGattDeviceEntry(entry.DeviceId, entry.Name, address)
            : entry;
    }

    /// <summary>
    /// Resets all three cache fields. ScanAsync calls this when discovery returns no entries.
    /// </summary>
    public static void ClearDiscoveryCache()
    {
        _cachedDeviceId = null;
        _cachedBluetoothAddress = 0;
        _cachedName = string.Empty;
    }

    /// <summary>
    /// A zero address makes this a no-op. Blank name or id arguments keep the previous values, so
    /// seeding can update the address while leaving an older id in place.
    /// </summary>
    public static void SeedDiscoveryCache(ulong bluetoothAddress, string? name, string? deviceId = null)
    {
        if (bluetoothAddress == 0)
            return;
        _cachedBluetoothAddress = bluetoothAddress;
        if (!string.IsNullOrWhiteSpace(name))
            _cachedName = name.Trim();
        if (!string.IsNullOrWhiteSpace(deviceId))
            _cachedDeviceId = deviceId;
    }

    /// <summary>
    /// 快速枚举配对设备，供启动时判定「已配对设备是否在」。
    /// </summary>
    public static Task<IReadOnlyList<BleXsGattDeviceEntry>> QuickDiscoverEntriesAsync(
        CancellationToken cancellationToken = default)
        => DiscoverEntriesAsync(cancellationToken, BleXsGattConstants.QuickDiscoverTimeoutMs);

    /// <summary>
    /// 厂商扫描设备列表用：快速枚举后只对<b>当前触摸屏路径</b>生成一条候选，不发起 GATT 连接。
    /// </summary>
    /// <param name="activeTouchDevicePath">当前已连接的 BLE 路径（如 "BLE:" + DeviceId）。</param>
    public static async Task<List<HidDeviceInfo>> DiscoverForSettingsListAsync(
        string? activeTouchDevicePath,
        CancellationToken cancellationToken = default)
    {
        // Without an active path, nothing is listed and no discovery is run.
        if (string.IsNullOrEmpty(activeTouchDevicePath))
            return new List<HidDeviceInfo>();

        var entries = await DiscoverEntriesAsync(cancellationToken, BleXsGattConstants.QuickDiscoverTimeoutMs).ConfigureAwait(false);
        var list = new List<HidDeviceInfo>(1);
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Only the entry whose "BLE:" + id equals the active path is listed, and it is marked
            // connected. The first match returns at once, so the list never exceeds one item.
            if (!string.Equals("BLE:" + entry.DeviceId, activeTouchDevicePath, StringComparison.OrdinalIgnoreCase))
                continue;

            list.Add(CreateMinimalInfo(entry, isConnected: true));
            return list;
        }

        // Falls back to the cache when discovery missed the device, such as when the quick
        // enumeration timed out. With only an address cached, the path is just "BLE:", so it
        // matches only that exact string.
        if (HasCachedTouchTarget)
        {
            var cachedPath = "BLE:" + (_cachedDeviceId ?? string.Empty);
            if (string.Equals(cachedPath, activeTouchDevicePath, StringComparison.OrdinalIgnoreCase))
            {
                var cachedEntry = new BleXsGattDeviceEntry(_cachedDeviceId ?? string.Empty, _cachedName, _cachedBluetoothAddress);
                list.Add(CreateMinimalInfo(cachedEntry, isConnected: true));
            }
        }

        return list;
    }

    /// <summary>
    /// 设置菜单用：枚举 XS BLE 设备，优先连接缓存设备，否则逐个连接并查询设备信息。
    /// </summary>
    public static async Task<List<HidDeviceInfo>> ScanAsync(CancellationToken cancellationToken = default)
    {
        // An empty discovery clears the cache, so TryScanCachedAsync and later cached reconnects
        // stop targeting the old device.
        var entries = await DiscoverEntriesAsync(cancellationToken, BleXsGattConstants.QuickDiscoverTimeoutMs).ConfigureAwait(false);
        if (entries.Count == 0)
        {
            ClearDiscoveryCache();
            return new List<HidDeviceInfo>();
        }

        // Any non-null result ends the scan with that single item, including a not-connected
        // minimal item. Per-entry connects run only when the cache is empty or the cached attempts
        // threw.
        var cached = await TryScanCachedAsync(cancellationToken).ConfigureAwait(false);
        if (cached != null)
            return new List<HidDeviceInfo> { cached };

        var list = new List<HidDeviceInfo>(entries.Count);
        var seen = new HashSet<ulong>();
        foreach (var entry in entries)
        {
            cancellationToken.ThrowIfCancellationRequested();
            // Entries are deduplicated by address. Zero-address entries are never skipped here;
            // their ids were already deduplicated during discovery.
            if (entry.BluetoothAddress != 0 && !seen.Add(entry.BluetoothAddress))
                continue;

            // Entries are connected one after another. A null result (an exception) is dropped,
            // while a failed connect still adds a not-connected minimal item.
            var info = await TryScanEntryAsync(entry, cancellationToken).ConfigureAwait(false);
            if (info != null)
                list.Add(info);
        }

        return list;
    }

    private static async Task<HidDeviceInfo?> TryScanCachedAsync(CancellationToken cancellationToken)
    {
        if (_cachedBluetoothAddress != 0)
        {
            var info = await TryConnectAndQueryAsync(
                    () => BleXsGattClient.ConnectByAddressAsync(_cachedBluetoothAddress, cancellationToken),
                    new BleXsGattDeviceEntry(_cachedDeviceId ?? string.Empty, _cachedName, _cachedBluetoothAddress),
                    cancellationToken)
                .ConfigureAwait(false);
            // A non-null result includes the not-connected minimal item. So the id fallback below
            // runs only when no address is cached or the address attempt threw.
            if (info != null)
                return info;
        }

        // 地址连接失败或未记录地址时，用设备 id 回退
        if (string.IsNullOrEmpty(_cachedDeviceId))
            return null;

        // Uses the cached id with the cached name and address as the descriptive entry.
        return await TryConnectAndQueryAsync(
                () => BleXsGattClient.ConnectAsync(_cachedDeviceId, cancellationToken),
                new BleXsGattDeviceEntry(_cachedDeviceId, _cachedName, _cachedBluetoothAddress),
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<HidDeviceInfo?> TryScanEntryAsync(BleXsGattDeviceEntry entry, CancellationToken cancellationToken)
    {
        // Tries the address first, falling back to the device id only when the address is zero or
        // the address attempt threw.
        if (entry.BluetoothAddress != 0)
        {
            var info = await TryConnectAndQueryAsync(
                    () => BleXsGattClient.ConnectByAddressAsync(entry.BluetoothAddress, cancellationToken),
                    entry,
                    cancellationToken)
                .ConfigureAwait(false);
            if (info != null)
                return info;
        }

        return await TryConnectAndQueryAsync(
                () => BleXsGattClient.ConnectAsync(entry.DeviceId, cancellationToken),
                entry,
                cancellationToken)
            .ConfigureAwait(false);
    }

    private static async Task<HidDeviceInfo?> TryConnectAndQueryAsync(
        Func<Task<BleXsGattClient?>> connect,
        BleXsGattDeviceEntry entry,
        CancellationToken cancellationToken)
    {
        try
        {
            // The using statement disposes the client after the info is built, so a scan holds no
            // open session. A null or disconnected client returns before RememberCache, leaving
            // the cache untouched.
            using var client = await connect().ConfigureAwait(false);
            if (client == null || !client.IsConnected)
                return CreateMinimalInfo(entry, isConnected: false);

            // Only successful connections update the cache, and this happens before the device is
            // queried.
            RememberCache(entry, client);
            return BuildInfo(client, entry);
        }
        catch (Exception ex)
        {
            // Exceptions are logged and mapped to null, which ScanAsync drops from its list.
            CrashLogger.LogException($"BleXsGatt: Scan {entry.DeviceId}", ex);
            return null;
        }
    }

    private static void RememberCache(BleXsGattDeviceEntry entry, BleXsGattClient client)
    {
        _cachedDeviceId = entry.DeviceId;
        // Address and name reported by the client take priority, with entry values as fallbacks.
        // The id always comes from the entry, even when it is empty.
        _cachedBluetoothAddress = client.BluetoothAddress != 0 ? client.BluetoothAddress : entry.BluetoothAddress;
        _cachedName = string.IsNullOrWhiteSpace(client.DeviceName) ? entry.Name : client.DeviceName;
    }

    /// <summary>用缓存的蓝牙地址重建触摸会话；未记录地址时改用缓存的设备 id。都失败返 null。</summary>
    internal static async Task<BleXsGattClient?> TryConnectCachedTouchSessionAsync(
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default,
        int connectTimeoutMs = BleXsGattConstants.ConnectTimeoutMs)
    {
        // Tries the address first. A failed attempt disposes any partially opened client so no
        // session leaks.
        if (_cachedBluetoothAddress != 0)
        {
            var client = await BleXsGattClient
                .ConnectByAddressAsync(_cachedBluetoothAddress, cacheMode, cancellationToken, connectTimeoutMs)
                .ConfigureAwait(false);
            if (client?.IsConnected == true)
                return client;
            client?.Dispose();

            // 设备已断开/关机或扫描不到时直接放弃
            var fail = BleXsGattClient.LastConnectFailure;
            if (fail is BleXsGattConnectFailure.Unreachable)
                return null;
        }

        // The id attempt runs only when no address is cached. Once an address attempt fails for
        // any reason, the method returns null without trying the id.
        if (!string.IsNullOrEmpty(_cachedDeviceId) && _cachedBluetoothAddress == 0)
        {
            var client = await BleXsGattClient
                .ConnectAsync(_cachedDeviceId, cacheMode, cancellationToken, connectTimeoutMs)
                .ConfigureAwait(false);
            if (client?.IsConnected == true)
                return client;
            client?.Dispose();
        }

        return null;
    }

    /// <summary>将配对枚举结果中匹配的地址写入内存缓存。</summary>
    internal static void RememberDiscoveryCache(BleXsGattDeviceEntry entry, BleXsGattClient client)
        => RememberCache(entry, client);

    private static async Task<IReadOnlyList<BleXsGattDeviceEntry>> DiscoverEntriesAsync(
        CancellationToken cancellationToken,
        int findAllTimeoutMs = BleXsGattConstants.FindAllTimeoutMs)
    {
        // The seen set is shared across the three stages, so an id handled in an earlier stage is
        // not reconsidered later.
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        var list = new List<BleXsGattDeviceEntry>();

        // 1) 已连接 BLE 外设
        await CollectAsync(
                BluetoothLEDevice.GetDeviceSelectorFromConnectionStatus(BluetoothConnectionStatus.Connected),
                requireNameMatch: true,
                seen, list, cancellationToken, findAllTimeoutMs)
            .ConfigureAwait(false);
        // Each stage ends the search once it yields anything. Paired but disconnected devices are
        // therefore listed only when no connected XS device is found.
        if (list.Count > 0)
            return list;

        // 2) 已配对
        await CollectAsync(
                BluetoothLEDevice.GetDeviceSelectorFromPairingState(true),
                requireNameMatch: true,
                seen, list, cancellationToken, findAllTimeoutMs)
            .ConfigureAwait(false);
        if (list.Count > 0)
            return list;

        // 3) 按设备名兜底
        await CollectAsync(
                BluetoothLEDevice.GetDeviceSelectorFromDeviceName(BleXsGattConstants.DefaultDeviceName),
                requireNameMatch: false,
                seen, list, cancellationToken, findAllTimeoutMs)
            .ConfigureAwait(false);

        // The last stage skips the name filter, since its selector already restricts results by
        // device name.
        return list;
    }

    private static async Task CollectAsync(
        string selector,
        bool requireNameMatch,
        HashSet<string> seen,
        List<BleXsGattDeviceEntry> list,
        CancellationToken cancellationToken,
        int findAllTimeoutMs)
    {
        IReadOnlyList<DeviceInformation> devices;
        try
        {
            // The timeout is applied through WhenAny. On timeout, the find task is left running
            // and this stage adds nothing, without throwing.
            var findTask = DeviceInformation.FindAllAsync(selector).AsTask();
            var completed = await Task.WhenAny(findTask, Task.Delay(findAllTimeoutMs)).ConfigureAwait(false);
            if (completed != findTask)
                return;
            // Cancellation is checked only after the find completes, because the token is not
            // passed to FindAllAsync.
            if (cancellationToken.IsCancellationRequested)
                return;

            devices = await findTask.ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return;
        }

        foreach (var info in devices)
        {
            if (cancellationToken.IsCancellationRequested)
                return;
            // An id is marked seen before it is parsed or filtered. A device rejected here is
            // therefore not re-evaluated in the name stage, even though that stage skips the name
            // filter.
            if (!seen.Add(info.Id))
                continue;

            var entry = BleXsGattClient.TryEntryFromDeviceInformation(info);
            if (entry == null)
                continue;
            // Name filtering is applied only for the connected and paired stages.
            if (requireNameMatch && !NameMatchesXsTouch(entry.Name))
                continue;

            list.Add(entry);
        }
    }

    /// <summary>
    /// Any name containing the default device name passes, compared case-insensitively; null or
    /// blank names fail.
    /// </summary>
    private static bool NameMatchesXsTouch(string? name)
        => !string.IsNullOrWhiteSpace(name)
           && name.Contains(BleXsGattConstants.DefaultDeviceName, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Builds the path from the entry id and falls back to the default name for blank names. No
    /// device query is made.
    /// </summary>
    private static HidDeviceInfo CreateMinimalInfo(BleXsGattDeviceEntry entry, bool isConnected)
        => new()
        {
            DevicePath = BleXsGattConstants.DevicePathPrefix + entry.DeviceId,
            ProductName = string.IsNullOrWhiteSpace(entry.Name) ? BleXsGattConstants.DefaultDeviceName : entry.Name,
            VendorId = 0,
            ProductId = 0,
            IsConnected = isConnected
        };

    private static HidDeviceInfo BuildInfo(BleXsGattClient client, BleXsGattDeviceEntry entry)
    {
        // Queries the device with the short scan timeout.
        var info = client.RefreshDeviceInfo(BleXsGattConstants.ScanCommandTimeoutMs);
        // 固件回包里的名字可能还是默认值；用广播名修正
        if (!string.IsNullOrWhiteSpace(entry.Name) &&
            string.Equals(info.ProductName, BleXsGattConstants.DefaultDeviceName, StringComparison.OrdinalIgnoreCase))
        {
            // Copies every listed property but replaces the name and zeroes the ids. Any
            // HidDeviceInfo property not listed here is left at its default in the copy.
            info = new HidDeviceInfo
            {
                DevicePath = info.DevicePath,
                ProductName = entry.Name,
                VendorId = 0,
                ProductId = 0,
                VersionNumber = info.VersionNumber,
                IsConnected = info.IsConnected,
                WidthMm = info.WidthMm,
                HeightMm = info.HeightMm,
                Checksum = info.Checksum,
                FirmwareChecksum = info.FirmwareChecksum,
                BleRssiDbm = info.BleRssiDbm,
                BleLinkAvgRttMs = info.BleLinkAvgRttMs,
                BleLinkQualityLabel = info.BleLinkQualityLabel,
                SuppressTouchAsUsbDuplicate = info.SuppressTouchAsUsbDuplicate,
                DeviceDesc = info.DeviceDesc,
                HardwareVerified = info.HardwareVerified,
                CollaborativeInfo = info.CollaborativeInfo
            };
        }

        // Returns the queried info unchanged when the entry has no name or the device reported a
        // non-default name.
        return info;
    }
}
