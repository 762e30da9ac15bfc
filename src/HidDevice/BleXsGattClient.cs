/*
 * Connects to a whiteboard over Bluetooth LE with in-process WinRT GATT calls, finds one known
 * service with a command and a response characteristic, and exchanges fixed 64-byte packets with
 * it. Static finders enumerate devices and turn device ids or address properties into 48-bit
 * addresses. Every connect path funnels into ConnectInternalAsync under one tick deadline, and
 * AwaitWithDeadlineAsync races each WinRT operation against that deadline and the token. Once
 * bound, notifications are routed: shortcut and touch packets become events, and other reply
 * packets complete the single pending command waiter. Commands are serialized by _sendGate, and
 * the query, verify and probe helpers are all built on SendCommand.
 */
using Microsoft.Win32;
using System.Diagnostics;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using System.Threading.Tasks;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.GenericAttributeProfile;
using Windows.Devices.Enumeration;
using Windows.Storage.Streams;

namespace CalmeFen.HidDevice;

/// <summary>
/// GATT 客户端：通过进程内 WinRT API 连接白板，无外部辅助进程。
/// </summary>
public sealed class BleXsGattClient : IDisposable
{
    /// <summary>
    /// The opened LE device. Its status events are hooked during connect and unhooked in Dispose.
    /// It stays null if FromIdAsync yields nothing, and it is nulled again by Dispose.
    /// </summary>
    private BluetoothLEDevice? _device;
    private GattDeviceService? _gattService;
    private GattSession? _gattSession;
    /// <summary>
    /// Written by SendCommandCoreAsync. Both characteristics must be non-null for IsConnected. They
    /// are set together only by TryPickCharacteristicsFromList and cleared together by
    /// ReleaseGattService.
    /// </summary>
    private GattCharacteristic? _commandCharacteristic;
    private GattCharacteristic? _responseCharacteristic;
    /// <summary>
    /// The one outstanding command reply, guarded by _responseLock. Readers swap it to null before
    /// completing it, so each waiter completes at most once. A new command overwrites the slot, so
    /// only one command may be in flight.
    /// </summary>
    private TaskCompletionSource<byte[]?>? _responseWaiter;
    private readonly object _responseLock = new();
    /// <summary>
    /// Capacity 1, so at most one command occupies the single _responseWaiter slot at a time.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new(1, 1);
    private bool _disposed;
    /// <summary>
    /// The failure reason for this instance only. It is reset at the start of ConnectInternalAsync
    /// and copied into the static LastConnectFailure by ConnectAsync.
    /// </summary>
    private BleXsGattConnectFailure _lastConnectFailure;
    /// <summary>
    /// Separates a drop during connect, which sets LinkDroppedDuringConnect, from a drop after a
    /// successful connect, which raises Disconnected. It is set only after notifications are
    /// enabled.
    /// </summary>
    private bool _connectFinished;

    /// <summary>
    /// Shared by all instances and written only on the connect paths that assign it. A null return
    /// because no device matched an address or name leaves the previous value in place.
    /// </summary>
    internal static BleXsGattConnectFailure LastConnectFailure { get; private set; }

    /// <summary>
    /// Requires the OS link to report Connected and both characteristics to be bound. Every command
    /// entry point checks it first.
    /// </summary>
    public bool IsConnected =>
        !_disposed
        && _device != null
        && _device.ConnectionStatus == BluetoothConnectionStatus.Connected
        && _commandCharacteristic != null
        && _responseCharacteristic != null;

    public string DeviceName => _device?.Name ?? string.Empty;

    /// <summary>
    /// Returns 0 without a device, which is also the value the address parsers use for "no
    /// address".
    /// </summary>
    public ulong BluetoothAddress => _device?.BluetoothAddress ?? 0;

    /// <summary>
    /// Captured right after FromIdAsync, before this client asks for services, so it shows whether
    /// the OS already held a link.
    /// </summary>
    internal bool WasAlreadyConnectedAtOpen { get; private set; }

    public bool LinkDroppedDuringConnect { get; private set; }

    /// <summary>
    /// Milliseconds from the start of ConnectInternalAsync until notifications were enabled. It
    /// stays 0 when the connect fails.
    /// </summary>
    public int LastConnectBindMs { get; private set; }

    /// <summary>
    /// Measured from the start of the whole connect (t0), not from the characteristics call, and
    /// overwritten on each bind attempt.
    /// </summary>
    public int LastGetCharacteristicsMs { get; private set; }

    /// <summary>
    /// Set by SendCommandCoreAsync, or 0 when the reply was null. ProbeBleLinkQuality reads it
    /// right after each SendCommand.
    /// </summary>
    public int LastCommandRttMs { get; private set; }

    public string DeviceId => _device?.DeviceId ?? string.Empty;

    /// <summary>
    /// 连接建立后白板 GATT 链路断开时触发。触摸轮询无法分辨「本帧无触摸」与「物理链路丢失」，须由本事件通知 UI。
    /// </summary>
    public event Action? Disconnected;

    /// <summary>Touch frames and shortcut keys the board notifies on the response characteristic.</summary>
    public event Action<HidTouchFrame>? TouchFrameReceived;
    /// <summary>
    /// Raised on the notification thread with the key parsed from a shortcut press packet.
    /// </summary>
    public event Action<byte>? ShortcutKeyReceived;
    /// <summary>
    /// Accumulates touch packets across notifications until a whole frame is ready.
    /// OnResponseValueChanged locks on this instance so accumulation steps never interleave.
    /// </summary>
    private readonly HidFdTouchFrameParser _touchParser = new();

    public static async Task<IReadOnlyList<BleXsGattDeviceEntry>> FindByNameAsync(
        string deviceName = "Jaltavel",
        CancellationToken cancellationToken = default)
    {
        // A blank name returns an empty list without querying the system.
        if (string.IsNullOrWhiteSpace(deviceName))
        {
            return Array.Empty<BleXsGattDeviceEntry>();
        }

        string selector = BluetoothLEDevice.GetDeviceSelectorFromDeviceName(deviceName);
        // The selector matches the advertised device name exactly as passed in.
        return await FindBySelectorAsync(selector, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// 枚举系统蓝牙设置中已配对的 BLE 设备。
    /// </summary>
    public static async Task<IReadOnlyList<BleXsGattDeviceEntry>> FindPairedAsync(CancellationToken cancellationToken = default)
    {
        // The selector covers only LE devices the system reports as paired.
        string selector = BluetoothLEDevice.GetDeviceSelectorFromPairingState(true);
        return await FindBySelectorAsync(selector, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// DeviceInformation.FindAllAsync 偶发不返回时，用取消令牌防护，避免枚举流程永不前进。
    /// </summary>
    private static async Task<IReadOnlyList<BleXsGattDeviceEntry>> FindBySelectorAsync(
        string selector,
        CancellationToken cancellationToken)
    {
        // The enumeration starts at once. If cancellation wins the race below, this task is
        // abandoned and its result discarded, not cancelled.
        Task<DeviceInformationCollection> findTask = DeviceInformation.FindAllAsync(selector).AsTask();

        DeviceInformationCollection infos;
        // A token that cannot be cancelled skips the race and waits for as long as WinRT takes.
        if (cancellationToken.CanBeCanceled)
        {
            // The TCS completes when the token fires. RunContinuationsAsynchronously keeps the
            // WhenAny continuation off the thread that calls Cancel.
            TaskCompletionSource cancelTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            using CancellationTokenRegistration reg = cancellationToken.Register(static s => ((TaskCompletionSource)s!).TrySetResult(), cancelTcs);
            Task winner = await Task.WhenAny(findTask, cancelTcs.Task).ConfigureAwait(false);
            // Cancellation yields an empty list instead of throwing. The IsCancellationRequested
            // check also wins when both tasks finished together.
            if (!ReferenceEquals(winner, findTask) || cancellationToken.IsCancellationRequested)
            {
                return Array.Empty<BleXsGattDeviceEntry>();
            }
            infos = await findTask.ConfigureAwait(false);
        }
        else
        {
            infos = await findTask.ConfigureAwait(false);
        }

        // A cancellation between items stops the loop and returns the entries gathered so far.
        List<BleXsGattDeviceEntry> list = new(infos.Count);
        foreach (DeviceInformation info in infos)
        {
            if (cancellationToken.IsCancellationRequested)
            {
                break;
            }

            BleXsGattDeviceEntry? entry = TryEntryFromDeviceInformation(info);
            if (entry != null)
            {
                list.Add(entry);
            }
        }

        return list;
    }

    /// <summary>
    /// Entries without an Id are dropped. The name defaults to empty, and the address is 0 when
    /// neither source holds twelve hex digits.
    /// </summary>
    internal static BleXsGattDeviceEntry? TryEntryFromDeviceInformation(DeviceInformation info)
    {
        if (string.IsNullOrEmpty(info.Id))
        {
            return null;
        }

        string displayName = info.Name ?? string.Empty;
        ulong address = ParseBluetoothAddress(info);
        return new BleXsGattDeviceEntry(info.Id, displayName, address);
    }

    private static ulong ParseBluetoothAddress(DeviceInformation info)
    {
        // Prefers the AEP DeviceAddress property and falls back to parsing the Id text when the
        // property is missing or does not give twelve hex digits.
        if (info.Properties.TryGetValue("System.Devices.Aep.DeviceAddress", out object? val)
            && val is string addrStr)
        {
            ulong parsed = ParseMacToULong(addrStr);
            if (parsed != 0)
            {
                return parsed;
            }
        }
        return ParseMacToULong(info.Id);
    }

    internal static ulong ParseMacFromDeviceId(string deviceId)
    {
        return ParseMacToULong(deviceId);
    }

    /// <summary>
    /// Keeps only the text after the last '-', then folds every hex digit into a ulong while
    /// skipping separators such as ':'. Example: "x-01:23:45:67:89:ab" leaves "01:23:45:67:89:ab",
    /// which has twelve digits and yields 0x0123456789AB.
    /// </summary>
    private static ulong ParseMacToULong(string text)
    {
        if (string.IsNullOrWhiteSpace(text))
        {
            return 0;
        }

        int lastSep = text.LastIndexOf('-');
        // When '-' is missing or is the last character, the whole text is scanned.
        if (lastSep >= 0 && lastSep + 1 < text.Length)
        {
            text = text.Substring(lastSep + 1);
        }

        ReadOnlySpan<char> span = text.AsSpan();
        ulong mac = 0;
        int hexCount = 0;
        // Non-hex characters are ignored rather than rejected. Excess digits shift earlier ones
        // out, but the count check below then returns 0 anyway.
        foreach (char c in span)
        {
            if (c >= '0' && c <= '9')
            {
                mac = (mac << 4) | (uint)(c - '0');
                hexCount++;
            }
            else if (c >= 'a' && c <= 'f')
            {
                mac = (mac << 4) | (uint)(c - 'a' + 10);
                hexCount++;
            }
            else if (c >= 'A' && c <= 'F')
            {
                mac = (mac << 4) | (uint)(c - 'A' + 10);
                hexCount++;
            }
        }

        // Any count other than exactly 12 gives 0, which callers treat as no address.
        return hexCount == 12 ? mac : 0;
    }

    /// <summary>
    /// Clamps the time left to the range 0 through int.MaxValue so it can be passed to Task.Delay.
    /// Deadlines are Environment.TickCount64 milliseconds.
    /// </summary>
    private static int RemainingMs(long deadlineTick)
    {
        long ms = deadlineTick - Environment.TickCount64;
        if (ms <= 0)
        {
            return 0;
        }

        return ms <= int.MaxValue ? (int)ms : int.MaxValue;
    }

    private static bool IsPastDeadline(long deadlineTick)
    {
        return Environment.TickCount64 >= deadlineTick;
    }

    /// <summary>
    /// 在截止时间内等待 WinRT 异步操作；超时或取消时返回 Completed=false 并丢弃结果。
    /// </summary>
    private static async Task<(bool Completed, T? Result)> AwaitWithDeadlineAsync<T>(
        Windows.Foundation.IAsyncOperation<T> operation,
        long deadlineTick,
        CancellationToken cancellationToken)
    {
        // These early exits return before the operation is wrapped as a task. The WinRT call was
        // already issued by the caller, and its result is simply dropped.
        if (IsPastDeadline(deadlineTick))
        {
            return (false, default);
        }

        if (cancellationToken.IsCancellationRequested)
        {
            return (false, default);
        }

        Task<T> opTask = operation.AsTask();
        // Recomputed after AsTask because time has passed. A value of 0 means the deadline was
        // reached in between.
        int remaining = RemainingMs(deadlineTick);
        if (remaining <= 0)
        {
            return (false, default);
        }

        Task deadlineTask = Task.Delay(remaining);
        // Completed by default, but it joins WhenAny only when the token can be cancelled.
        // Otherwise it would win at once.
        Task cancelTask = Task.CompletedTask;
        CancellationTokenRegistration reg = default;
        if (cancellationToken.CanBeCanceled)
        {
            TaskCompletionSource cancelTcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
            reg = cancellationToken.Register(static s => ((TaskCompletionSource)s!).TrySetResult(), cancelTcs);
            cancelTask = cancelTcs.Task;
        }

        try
        {
            Task winner = cancellationToken.CanBeCanceled
                ? await Task.WhenAny(opTask, deadlineTask, cancelTask).ConfigureAwait(false)
                : await Task.WhenAny(opTask, deadlineTask).ConfigureAwait(false);
            // Cancellation is checked before the winner, so a cancel that lands together with
            // completion still reports not completed.
            if (cancellationToken.IsCancellationRequested || winner == cancelTask)
            {
                return (false, default);
            }
            if (winner != opTask)
            {
                return (false, default);
            }
            // Awaiting the finished task rethrows any WinRT failure, such as a COMException, to
            // the caller. ConnectInternalAsync maps that to AccessDenied.
            T result = await opTask.ConfigureAwait(false);
            return (true, result);
        }
        finally
        {
            // reg stays default when the token cannot be cancelled, and disposing a default
            // registration does nothing.
            reg.Dispose();
        }
    }

    /// <summary>
    /// Sleeps for the smaller of delayMs and the time left. Example: delayMs 900 with 500 ms left
    /// sleeps 500 and returns false. The sleep is not cancellable, but a cancel during it throws
    /// afterwards.
    /// </summary>
    private static async Task<bool> DelayUntilDeadlineAsync(
        int delayMs,
        long deadlineTick,
        CancellationToken cancellationToken)
    {
        int ms = Math.Min(delayMs, RemainingMs(deadlineTick));
        if (ms <= 0)
        {
            return false;
        }

        await Task.Delay(ms).ConfigureAwait(false);
        cancellationToken.ThrowIfCancellationRequested();
        return !IsPastDeadline(deadlineTick);
    }

    public static async Task<BleXsGattClient?> ConnectAsync(string deviceId, CancellationToken cancellationToken = default)
    {
        // Uses the cached GATT cache mode and the default 8000 ms budget.
        return await ConnectAsync(deviceId, BluetoothCacheMode.Cached, cancellationToken).ConfigureAwait(false);
    }

    public static async Task<BleXsGattClient?> ConnectAsync(
        string deviceId,
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default,
        int connectTimeoutMs = 8000,
        long connectDeadlineTick = 0)
    {
        // A positive connectDeadlineTick lets a caller carry an already running budget into this
        // connect. Otherwise the budget starts now.
        long deadline = connectDeadlineTick > 0
            ? connectDeadlineTick
            : Environment.TickCount64 + connectTimeoutMs;
        // Created before connecting so its recorded failure reason can be read before it is
        // disposed.
        BleXsGattClient client = new();
        try
        {
            if (!await client
                    .ConnectInternalAsync(deviceId, cacheMode, deadline, cancellationToken)
                    .ConfigureAwait(false))
            {
                // On failure the reason is published, and the instance is disposed to unhook
                // events and release its device, service and session.
                LastConnectFailure = client._lastConnectFailure;
                client.Dispose();
                return null;
            }
            else
            {
                LastConnectFailure = BleXsGattConnectFailure.None;
            }
        }
        catch (OperationCanceledException)
        {
            // Cancellation is reported as Timeout unless a more specific reason was already
            // recorded.
            LastConnectFailure = client._lastConnectFailure == BleXsGattConnectFailure.None
                ? BleXsGattConnectFailure.Timeout
                : client._lastConnectFailure;
            client.Dispose();
            return null;
        }
        return client;
    }

    public static Task<BleXsGattClient?> ConnectByAddressAsync(
        ulong bluetoothAddress,
        CancellationToken cancellationToken = default)
    {
        return ConnectByAddressAsync(
            bluetoothAddress,
            BluetoothCacheMode.Cached,
            cancellationToken,
            connectTimeoutMs: 8000);
    }

    public static async Task<BleXsGattClient?> ConnectByAddressAsync(
        ulong bluetoothAddress,
        BluetoothCacheMode cacheMode,
        CancellationToken cancellationToken = default,
        int connectTimeoutMs = 8000)
    {
        // Zero is the no-address value produced by the parsers, so it fails at once.
        if (bluetoothAddress == 0)
        {
            return null;
        }

        _ = Environment.TickCount64;
        // One deadline covers both the address lookup and the full connect. It is passed on as
        // connectDeadlineTick, so the 8000 passed along does not restart the budget.
        long deadline = Environment.TickCount64 + connectTimeoutMs;
        BluetoothLEDevice? ble = null;
        try
        {
            (bool fromOk, BluetoothLEDevice? fromBle) = await AwaitWithDeadlineAsync(
                    BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress),
                    deadline,
                    cancellationToken)
                .ConfigureAwait(false);
            // The address lookup did not finish before the deadline or cancellation.
            if (!fromOk)
            {
                LastConnectFailure = BleXsGattConnectFailure.Timeout;
                return null;
            }

            ble = fromBle;
            // No device is known for this address. This returns null without recording a failure
            // reason.
            if (ble is null)
            {
                return null;
            }

            // Connects again by the resolved DeviceId, so the rest follows the same path as
            // ConnectAsync.
            return await ConnectAsync(
                    ble.DeviceId,
                    cacheMode,
                    cancellationToken,
                    connectTimeoutMs: 8000,
                    connectDeadlineTick: deadline)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            LastConnectFailure = BleXsGattConnectFailure.Timeout;
            ble?.Dispose();
            return null;
        }
    }

    /// <summary>
    /// Connects to the first match only, with ConnectAsync defaults: cached mode and a fresh 8000
    /// ms budget. No match returns null without recording a reason.
    /// </summary>
    public static async Task<BleXsGattClient?> ConnectByNameAsync(
        string deviceName = "Jaltavel",
        CancellationToken cancellationToken = default)
    {
        IReadOnlyList<BleXsGattDeviceEntry> devices = await FindByNameAsync(deviceName, cancellationToken).ConfigureAwait(false);
        return devices.Count == 0
            ? null
            : await ConnectAsync(devices[0].DeviceId, cancellationToken).ConfigureAwait(false);
    }

    /// <summary>
    /// Resets the per-connect diagnostics, then delegates the work. A cancellation becomes Timeout
    /// unless a specific reason exists, and any COMException becomes AccessDenied.
    /// </summary>
    private async Task<bool> ConnectInternalAsync(
        string deviceId,
        BluetoothCacheMode cacheMode,
        long deadlineTick,
        CancellationToken cancellationToken)
    {
        _lastConnectFailure = BleXsGattConnectFailure.None;
        // t0 is the common base for LastConnectBindMs and LastGetCharacteristicsMs.
        long t0 = Environment.TickCount64;
        WasAlreadyConnectedAtOpen = false;
        LinkDroppedDuringConnect = false;
        LastConnectBindMs = 0;
        LastGetCharacteristicsMs = 0;
        // Cleared so a drop during the steps below is flagged as LinkDroppedDuringConnect instead
        // of raising Disconnected.
        _connectFinished = false;
        try
        {
            return await ConnectInternalCoreAsync(
                    deviceId,
                    cacheMode,
                    deadlineTick,
                    cancellationToken,
                    t0)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            if (_lastConnectFailure == BleXsGattConnectFailure.None)
            {
                _lastConnectFailure = BleXsGattConnectFailure.Timeout;
            }
            return false;
        }
        catch (COMException)
        {
            _lastConnectFailure = BleXsGattConnectFailure.AccessDenied;
            return false;
        }
    }

    /// <summary>
    /// Opens the device, hooks its events, asks the OS to keep the link, then runs up to 10
    /// discover-and-bind attempts with a growing backoff. After a successful bind it subscribes to
    /// notifications on the response characteristic.
    /// </summary>
    private async Task<bool> ConnectInternalCoreAsync(
        string deviceId,
        BluetoothCacheMode cacheMode,
        long deadlineTick,
        CancellationToken cancellationToken,
        long t0)
    {
        (bool fromOk, BluetoothLEDevice? opened) = await AwaitWithDeadlineAsync(
                BluetoothLEDevice.FromIdAsync(deviceId),
                deadlineTick,
                cancellationToken)
            .ConfigureAwait(false);
        // FromIdAsync did not finish before the deadline or cancellation.
        if (!fromOk)
        {
            _lastConnectFailure = BleXsGattConnectFailure.Timeout;
            return false;
        }

        _device = opened;
        // Read before hooking events, so it reflects the link state before this client asked for
        // anything.
        WasAlreadyConnectedAtOpen = _device != null
            && _device.ConnectionStatus == BluetoothConnectionStatus.Connected;
        if (_device == null)
        {
            _lastConnectFailure = BleXsGattConnectFailure.Other;
            return false;
        }

        // Hooked before discovery, so a drop during the retries sets LinkDroppedDuringConnect and
        // stops the loop early.
        _device.ConnectionStatusChanged += OnConnectionStatusChanged;
        _device.GattServicesChanged += OnGattServicesChanged;
        // Best effort. Any failure is swallowed and the connect continues without a maintained
        // session.
        await TryEnableMaintainConnectionAsync(deviceId, deadlineTick, cancellationToken).ConfigureAwait(false);

        // The backoff is 300 * (attempt + 1) ms: 300, 600, up to 2700. The nine waits sum to 13500
        // ms, more than the default 8000 ms budget, so the deadline usually ends the retries
        // first.
        const int maxAttempts = 10;
        bool bound = false;
        for (int attempt = 0; attempt < maxAttempts; attempt++)
        {
            if (IsPastDeadline(deadlineTick))
            {
                _lastConnectFailure = BleXsGattConnectFailure.Timeout;
                return false;
            }

            cancellationToken.ThrowIfCancellationRequested();
            // Drops a service left by a failed earlier attempt before discovering again. On the
            // first pass it does nothing.
            ReleaseGattService();
            (bool discOk, GattDeviceService? discService, GattCommunicationStatus discStatus) = await TryDiscoverXsGattServiceAsync(
                cacheMode,
                attempt,
                maxAttempts,
                deadlineTick,
                cancellationToken,
                t0).ConfigureAwait(false);
            // The reason is set from the returned status alone, so AccessDenied maps directly. A
            // Success status without the wanted service, or a timeout, ends up as Other.
            if (!discOk || discService == null)
            {
                _lastConnectFailure = discStatus == GattCommunicationStatus.AccessDenied
                    ? BleXsGattConnectFailure.AccessDenied
                    : BleXsGattConnectFailure.Other;
                // The last attempt returns without waiting.
                if (attempt >= maxAttempts - 1)
                {
                    return false;
                }

                if (!await DelayUntilDeadlineAsync(
                        300 * (attempt + 1),
                        deadlineTick,
                        cancellationToken).ConfigureAwait(false))
                {
                    _lastConnectFailure = BleXsGattConnectFailure.Timeout;
                    return false;
                }

                continue;
            }

            // Stored before binding so ReleaseGattService can dispose it if the bind fails.
            _gattService = discService;
            if (await TryBindCharacteristicsOnceAsync(_gattService, attempt, deadlineTick, cancellationToken, t0)
                .ConfigureAwait(false))
            {
                bound = true;
                break;
            }

            ReleaseGattService();
            // A link dropped during connect, or an Unreachable characteristics read, ends the
            // loop, because further attempts cannot succeed on a dead link.
            if (LinkDroppedDuringConnect || _lastConnectFailure == BleXsGattConnectFailure.Unreachable)
            {
                return false;
            }

            if (attempt >= maxAttempts - 1)
            {
                return false;
            }

            if (!await DelayUntilDeadlineAsync(
                    300 * (attempt + 1),
                    deadlineTick,
                    cancellationToken).ConfigureAwait(false))
            {
                _lastConnectFailure = BleXsGattConnectFailure.Timeout;
                return false;
            }
        }

        if (!bound)
        {
            return false;
        }

        (bool notifyOk, GattCommunicationStatus notifyStatus) = await AwaitWithDeadlineAsync(
                _responseCharacteristic!.WriteClientCharacteristicConfigurationDescriptorAsync(
                    GattClientCharacteristicConfigurationDescriptorValue.Notify),
                deadlineTick,
                cancellationToken)
            .ConfigureAwait(false);
        // Writing Notify to the descriptor makes the board push replies, touch and shortcut
        // packets into OnResponseValueChanged. A timeout and a non-success status are reported as
        // different reasons.
        if (!notifyOk)
        {
            _lastConnectFailure = BleXsGattConnectFailure.Timeout;
            return false;
        }

        if (notifyStatus != GattCommunicationStatus.Success)
        {
            _lastConnectFailure = BleXsGattConnectFailure.NotifyFailed;
            return false;
        }

        LogConnectionIntervalHint();

        LastConnectBindMs = checked((int)(Environment.TickCount64 - t0));
        // From here on, a drop raises Disconnected instead of setting LinkDroppedDuringConnect.
        _connectFinished = true;
        return true;
    }

    private static void LogConnectionIntervalHint()
    {
    }

    /// <summary>
    /// Reads the services in the requested cache mode and takes the first whose Uuid equals
    /// ServiceUuid. The second tuple element is non-null only when DiscOk is true. A COMException
    /// is recorded as AccessDenied.
    /// </summary>
    private async Task<(bool DiscOk, GattDeviceService? DiscService, GattCommunicationStatus LastStatus)> TryDiscoverXsGattServiceAsync(
        BluetoothCacheMode cacheMode,
        int attempt,
        int maxAttempts,
        long deadlineTick,
        CancellationToken cancellationToken,
        long t0)
    {
        // Starts as Unreachable so a timed-out services call still returns a status.
        GattCommunicationStatus lastStatus = GattCommunicationStatus.Unreachable;

        try
        {
            (bool servicesOk, GattDeviceServicesResult? servicesR) = await AwaitWithDeadlineAsync(
                    _device!.GetGattServicesAsync(cacheMode),
                    deadlineTick,
                    cancellationToken)
                .ConfigureAwait(false);
            if (!servicesOk)
            {
                _lastConnectFailure = BleXsGattConnectFailure.Timeout;
                return (false, null, lastStatus);
            }

            GattDeviceServicesResult s = servicesR!;
            lastStatus = s.Status;
            GattDeviceService? found = null;
            if (s.Status == GattCommunicationStatus.Success)
            {
                foreach (GattDeviceService svc in s.Services)
                {
                    if (svc.Uuid == BleXsGattConstants.ServiceUuid)
                    {
                        found = svc;
                        break;
                    }
                }
            }

            // A Success status with no matching service returns false with that Success status.
            return found != null ? (true, found, s.Status) : (false, null, lastStatus);
        }
        catch (COMException)
        {
            _lastConnectFailure = BleXsGattConnectFailure.AccessDenied;
            return (false, null, lastStatus);
        }
    }

    /// <summary>
    /// Opens a GattSession and sets MaintainConnection so the OS keeps the link up between
    /// commands. It is skipped if a session already exists or the deadline has passed. Dispose
    /// clears the flag and disposes the session.
    /// </summary>
    private async Task TryEnableMaintainConnectionAsync(
        string deviceId,
        long deadlineTick,
        CancellationToken cancellationToken)
    {
        if (IsPastDeadline(deadlineTick))
        {
            return;
        }

        if (_gattSession != null)
        {
            return;
        }

        try
        {
            (bool sessionOk, GattSession? session) = await AwaitWithDeadlineAsync(
                    GattSession.FromDeviceIdAsync(BluetoothDeviceId.FromId(deviceId)),
                    deadlineTick,
                    cancellationToken)
                .ConfigureAwait(false);
            // A timed-out or null session is just skipped.
            if (!sessionOk || session == null)
            {
                return;
            }

            _gattSession = session;
            _gattSession.MaintainConnection = true;
        }
        catch (Exception)
        {
        }
    }

    /// <summary>
    /// 主动取消系统侧对该 BLE 设备的 GattSession MaintainConnection，并短等系统断开链路。
    /// </summary>
    public static async Task<bool> ForceReleaseLinkAsync(ulong bluetoothAddress, int waitForDisconnectMs = 2500)
    {
        // Opens its own device and session for the address, clears MaintainConnection, then waits
        // up to waitForDisconnectMs for Disconnected. A zero address, or no known device, counts
        // as already released. These lookups have no deadline.
        if (bluetoothAddress == 0)
        {
            return true;
        }

        _ = Environment.TickCount64;

        BluetoothLEDevice? dev = null;
        try
        {
            dev = await BluetoothLEDevice.FromBluetoothAddressAsync(bluetoothAddress).AsTask().ConfigureAwait(false);
            if (dev == null)
            {
                return true;
            }

            GattSession? session = null;
            try
            {
                // The session is disposed right after clearing the flag. Errors are ignored
                // because the link state checked below decides the result.
                session = await GattSession.FromDeviceIdAsync(BluetoothDeviceId.FromId(dev.DeviceId)).AsTask()
                    .ConfigureAwait(false);
                if (session != null)
                {
                    session.MaintainConnection = false;
                    session.Dispose();
                }
            }
            catch (Exception)
            {
            }

            // An already disconnected link succeeds without subscribing or waiting.
            if (dev.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
            {
                dev.Dispose();
                return true;
            }

            TaskCompletionSource<bool> disconnected =
                new(TaskCreationOptions.RunContinuationsAsynchronously);
            void Handler(BluetoothLEDevice sender, object args)
            {
                if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
                {
                    disconnected.TrySetResult(true);
                }
            }

            // Subscribed after the status check. A disconnect that slips in between is still
            // caught because the status is read again afterwards.
            dev.ConnectionStatusChanged += Handler;
            // A wait of 0 or less skips waiting, so the result depends only on the status at that
            // moment.
            if (waitForDisconnectMs > 0)
            {
                await Task.WhenAny(
                    disconnected.Task,
                    Task.Delay(waitForDisconnectMs)).ConfigureAwait(false);
            }

            // Succeeds if the link reads Disconnected now, or if the handler saw it disconnect
            // during the wait.
            bool ok = dev.ConnectionStatus == BluetoothConnectionStatus.Disconnected
                      || disconnected.Task.Status == TaskStatus.RanToCompletion;
            try
            {
                // Unsubscribing errors are ignored so the device is still disposed.
                dev.ConnectionStatusChanged -= Handler;
            }
            catch
            {
            }

            dev.Dispose();
            dev = null;
            return ok;
        }
        catch (Exception)
        {
            dev?.Dispose();
            return false;
        }
    }

    /// <summary>按蓝牙地址反查是否仍处于 OS 已连接（与缓存 DeviceId 无关）。</summary>
    public static async Task<bool> IsOsLinkConnectedAsync(ulong bluetoothAddress)
    {
        // Uses a fresh device object, disposed in finally, so the answer does not depend on any
        // cached DeviceId. Any exception reports false.
        if (bluetoothAddress == 0)
        {
            return false;
        }

        BluetoothLEDevice? dev = null;
        try
        {
            dev = await BluetoothLEDevice
                .FromBluetoothAddressAsync(bluetoothAddress);
            return dev != null
                && dev.ConnectionStatus == BluetoothConnectionStatus.Connected;
        }
        catch (Exception)
        {
            return false;
        }
        finally
        {
            dev?.Dispose();
        }
    }

    /// <summary>
    /// 对已解析的 GATT 服务执行：请求访问 → 读特性 → 匹配 XS 命令/响应特性 → 绑定 ValueChanged。
    /// 成功返回 true 并保留 _gattService；失败由调用方 Release。
    /// </summary>
    private async Task<bool> TryBindCharacteristicsOnceAsync(
        GattDeviceService service,
        int attempt,
        long deadlineTick,
        CancellationToken cancellationToken,
        long t0)
    {
        // 仅第一次尝试时请求访问
        if (attempt == 0)
        {
            (bool accOk, DeviceAccessStatus accStatus) = await AwaitWithDeadlineAsync(
                    service.RequestAccessAsync(),
                    deadlineTick,
                    cancellationToken)
                .ConfigureAwait(false);
            // Only a request that does not finish before the deadline or cancellation aborts here.
            // The returned access status value is not examined.
            if (!accOk)
            {
                return false;
            }
        }

        (bool charsOk, GattCharacteristicsResult? e) = await AwaitWithDeadlineAsync(
                service.GetCharacteristicsAsync(BluetoothCacheMode.Uncached),
                deadlineTick,
                cancellationToken)
            .ConfigureAwait(false);
        // Characteristics are always read Uncached, whatever mode discovery used. A read that does
        // not finish in time records Timeout.
        if (!charsOk)
        {
            _lastConnectFailure = BleXsGattConnectFailure.Timeout;
            return false;
        }

        // Counted from the start of the whole connect, so it includes the open, the session and
        // any earlier attempts.
        LastGetCharacteristicsMs = checked((int)(Environment.TickCount64 - t0));
        // A Success status without both characteristics falls through and is recorded as Other
        // below.
        if (e!.Status == GattCommunicationStatus.Success)
        {
            IReadOnlyList<GattCharacteristic>? chars = e.Characteristics;
            if (chars != null
                && chars.Count > 0
                && TryPickCharacteristicsFromList(chars))
            {
                return true;
            }
        }

        // Unreachable is recorded separately so the retry loop in ConnectInternalCoreAsync stops
        // instead of retrying.
        if (e.Status == GattCommunicationStatus.Unreachable)
        {
            _lastConnectFailure = BleXsGattConnectFailure.Unreachable;
            return false;
        }

        _lastConnectFailure = e.Status switch
        {
            GattCommunicationStatus.AccessDenied => BleXsGattConnectFailure.AccessDenied,
            _ => BleXsGattConnectFailure.Other,
        };
        return false;
    }

    /// <summary>
    /// Unhooks ValueChanged before dropping the characteristics so a released service delivers
    /// nothing into this client, then disposes the service. Repeat calls do nothing because the
    /// fields are already null. It is used between retries and by Dispose.
    /// </summary>
    private void ReleaseGattService()
    {
        if (_responseCharacteristic != null)
        {
            _responseCharacteristic.ValueChanged -= OnResponseValueChanged;
        }

        _commandCharacteristic = null;
        _responseCharacteristic = null;
        if (_gattService != null)
        {
            _gattService.Dispose();
            _gattService = null;
        }
    }

    /// <summary>
    /// With duplicate Uuids the last match wins. Both must be found, and ValueChanged is hooked
    /// only then, so a partial match leaves no handler attached.
    /// </summary>
    private bool TryPickCharacteristicsFromList(IReadOnlyList<GattCharacteristic> characteristics)
    {
        GattCharacteristic? command = null;
        GattCharacteristic? response = null;
        foreach (GattCharacteristic c in characteristics)
        {
            if (c.Uuid == BleXsGattConstants.CommandCharacteristicUuid)
            {
                command = c;
            }
            else if (c.Uuid == BleXsGattConstants.ResponseCharacteristicUuid)
            {
                response = c;
            }
        }

        if (command == null || response == null)
        {
            return false;
        }

        _commandCharacteristic = command;
        _responseCharacteristic = response;
        _responseCharacteristic.ValueChanged += OnResponseValueChanged;
        return true;
    }

    /// <summary>
    /// Only Disconnected is handled. Any pending command is completed with null, so its sender
    /// returns at once instead of waiting out its timeout. A later Connected status is ignored.
    /// </summary>
    private void OnConnectionStatusChanged(BluetoothLEDevice sender, object args)
    {
        if (sender.ConnectionStatus == BluetoothConnectionStatus.Disconnected)
        {
            if (!_connectFinished)
            {
                LinkDroppedDuringConnect = true;
            }

            CancelPendingResponse(null);
            // 仅在连接建立成功后（_connectFinished）才向应用广播断开。
            if (_connectFinished)
            {
                Disconnected?.Invoke();
            }
        }
    }

    private void OnGattServicesChanged(BluetoothLEDevice sender, object args)
    {
    }

    /// <summary>
    /// Runs for every notification on the response characteristic and routes each packet to at most
    /// one consumer: shortcut event, touch event or command reply.
    /// </summary>
    private void OnResponseValueChanged(GattCharacteristic sender, GattValueChangedEventArgs args)
    {
        // The packet is always 64 bytes, padded or truncated by ReadPacket.
        byte[] packet = ReadPacket(args.CharacteristicValue);
        // Shortcut and touch packets share the response characteristic. They are raised as events
        // and never complete a pending command.
        if (HidFdCommandProtocol.IsShortcutPacket(packet))
        {
            if (HidFdCommandProtocol.TryParseShortcutPressPacket(packet, out var key))
                ShortcutKeyReceived?.Invoke(key);
            return;
        }
        if (HidFdTouchFrameParser.IsTouchPacket(packet))
        {
            HidTouchFrame? frame;
            // A frame comes back only when accumulation completes one, so many packets may pass
            // without an event.
            lock (_touchParser)
                frame = _touchParser.TryAccumulate(packet);
            if (frame.HasValue)
                TouchFrameReceived?.Invoke(frame.Value);
            return;
        }

        // CMD 应答 byte2 bit7 恒 set。
        if (packet.Length < 3 || packet[2] < 0x80)
        {
            return;
        }

        // The waiter is taken and cleared under the lock, so a second reply to the same command is
        // dropped. Matching the reply to its command is left to the callers' parsers, which
        // receive both.
        TaskCompletionSource<byte[]?>? waiter;
        lock (_responseLock)
        {
            waiter = _responseWaiter;
            _responseWaiter = null;
        }

        waiter?.TrySetResult(packet);
    }

    /// <summary>
    /// Blocks the calling thread for up to timeoutMs waiting for the gate, then for up to timeoutMs
    /// more for the reply. Null means disposed, not connected, a null command, gate timeout, write
    /// failure, reply timeout or a link drop.
    /// </summary>
    public byte[]? SendCommand(byte[] command, int timeoutMs = 3000)
    {
        if (_disposed || !IsConnected || command == null)
        {
            return null;
        }

        if (!_sendGate.Wait(timeoutMs))
        {
            return null;
        }

        try
        {
            return SendCommandCoreAsync(command, timeoutMs, CancellationToken.None).GetAwaiter().GetResult();
        }
        finally
        {
            // Dispose may have disposed the semaphore while this command was in flight, so that
            // exception is swallowed.
            try
            {
                _sendGate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// Same results as SendCommand, but without blocking a thread. A cancel while waiting for the
    /// gate throws OperationCanceledException to the caller, since that wait is outside the try
    /// block.
    /// </summary>
    public async Task<byte[]?> SendCommandAsync(byte[] command, int timeoutMs = 3000, CancellationToken cancellationToken = default)
    {
        if (_disposed || !IsConnected || command == null)
        {
            return null;
        }

        if (!await _sendGate.WaitAsync(timeoutMs, cancellationToken).ConfigureAwait(false))
        {
            return null;
        }

        try
        {
            return await SendCommandCoreAsync(command, timeoutMs, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            try
            {
                _sendGate.Release();
            }
            catch (ObjectDisposedException)
            {
            }
        }
    }

    /// <summary>
    /// The waiter is registered before the write so a reply that arrives before WriteValueAsync
    /// returns still finds it.
    /// </summary>
    private async Task<byte[]?> SendCommandCoreAsync(byte[] command, int timeoutMs, CancellationToken cancellationToken)
    {
        long cmdT0 = Stopwatch.GetTimestamp();
        TaskCompletionSource<byte[]?> tcs = new(TaskCreationOptions.RunContinuationsAsynchronously);
        lock (_responseLock)
        {
            _responseWaiter = tcs;
        }

        // Every command goes out as a 64-byte packet, zero-padded or truncated.
        byte[] padded = PadCommand(command);
        try
        {
            IBuffer buffer = padded.AsBuffer();
            // WriteWithoutResponse is used when the characteristic supports it. Either way the
            // reply comes back as a notification, not as the write result.
            GattWriteOption writeOption = (_commandCharacteristic!.CharacteristicProperties & GattCharacteristicProperties.WriteWithoutResponse) != 0
                ? GattWriteOption.WriteWithoutResponse
                : GattWriteOption.WriteWithResponse;
            // The token cancels the write itself. The resulting OperationCanceledException is
            // caught below and clears the waiter.
            GattCommunicationStatus status = await _commandCharacteristic.WriteValueAsync(buffer, writeOption).AsTask(cancellationToken).ConfigureAwait(false);
            if (status != GattCommunicationStatus.Success)
            {
                CancelPendingResponse(null);
                return null;
            }

            Task<byte[]?> responseTask = tcs.Task;
            // The reply timeout starts only after the write completes. The token is not part of
            // this race and is checked only afterwards.
            Task winner = await Task.WhenAny(responseTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (!ReferenceEquals(winner, responseTask))
            {
                CancelPendingResponse(null);
                return null;
            }

            // A cancellation noticed after the reply arrived still discards that reply.
            if (cancellationToken.IsCancellationRequested)
            {
                CancelPendingResponse(null);
                return null;
            }

            // The result is null when CancelPendingResponse completed the waiter, for example on a
            // link drop or Dispose.
            byte[]? result = await responseTask.ConfigureAwait(false);
            if (result != null)
            {
                // Elapsed time from before the write until the reply, so the round trip includes
                // the write.
                int gattCmdRttMs = checked((int)Stopwatch.GetElapsedTime(cmdT0).TotalMilliseconds);
                LastCommandRttMs = gattCmdRttMs;
            }
            else
            {
                LastCommandRttMs = 0;
            }
            return result;
        }
        catch (OperationCanceledException)
        {
            CancelPendingResponse(null);
            return null;
        }
        catch (Exception ex)
        {
            // Every failure clears the waiter. Only failures that IsExpectedBleSendFailure rejects
            // are written to the crash log.
            CancelPendingResponse(null);
            if (!IsExpectedBleSendFailure(ex))
            {
                CrashLogger.LogException("BleXsGatt: SendCommand", ex);
            }

            return null;
        }
    }

    /// <summary>超时、断连或传输竞争等可预期失败，不写入 crash.log。</summary>
    private static bool IsExpectedBleSendFailure(Exception ex)
    {
        if (ex is ObjectDisposedException or TimeoutException or ArgumentException or InvalidOperationException)
        {
            return true;
        }

        // The message checks cover an out-of-range error in English wording or in Chinese wording,
        // whatever the exception type.
        string text = ex.Message ?? string.Empty;
        return text.Contains("expected range", StringComparison.OrdinalIgnoreCase)
               || text.Contains("不在预期", StringComparison.Ordinal);
    }

    /// <summary>
    /// Returns null when there is no reply, otherwise whatever the protocol parser makes of the
    /// reply, checked against the command that was sent.
    /// </summary>
    public string? QueryDeviceDesc(int timeoutMs = 3000)
    {
        byte[] cmd = HidFdCommandProtocol.BuildQueryDeviceDesc();
        byte[]? resp = SendCommand(cmd, timeoutMs);
        return resp == null ? null : HidFdCommandProtocol.TryParseDeviceDescResponse(cmd, resp);
    }

    /// <summary>
    /// An empty description, or an exception while building the command, gives false without
    /// sending anything.
    /// </summary>
    public bool HardwareVerify(string deviceDesc, int timeoutMs = 3000)
    {
        if (string.IsNullOrEmpty(deviceDesc))
        {
            return false;
        }

        byte[] cmd;
        try
        {
            cmd = HidFdCommandProtocol.BuildHardwareVerifyCommand(deviceDesc);
        }
        catch
        {
            return false;
        }

        byte[]? resp = SendCommand(cmd, timeoutMs);
        return resp != null && HidFdCommandProtocol.TryValidateHardwareVerifyResponse(deviceDesc, cmd, resp);
    }

    /// <summary>
    /// 发送软断开命令，请求固件断开 BLE 协议栈。
    /// </summary>
    public bool TryRequestBleStackDisconnect(int timeoutMs = 800)
    {
        // The default wait is short, 800 ms. The result is true only when the reply acknowledges
        // this exact command.
        if (_disposed || !IsConnected)
        {
            return false;
        }

        byte[] cmd = HidFdCommandProtocol.BuildBleStackDisconnect();
        byte[]? resp = SendCommand(cmd, timeoutMs);
        return resp != null && HidFdCommandProtocol.IsCommandAck(cmd, resp);
    }

    /// <summary>
    /// 仅刷新 DeviceDesc + HardwareVerify（连接后立查用）。
    /// 与 <see cref="VerifySessionWithCommandProbe"/> 区别：不发送链路 RTT 探针。
    /// </summary>
    public (string? DeviceDesc, bool? HardwareVerified) RefreshHardwareVerifyOnly(int timeoutMs = 2000)
    {
        // Returns (null, null) when not connected. Verification runs only after a non-empty
        // description. Exceptions are logged, not thrown, so either value can come back null.
        if (_disposed || !IsConnected)
        {
            return (null, null);
        }

        string? desc = null;
        try
        {
            desc = QueryDeviceDesc(timeoutMs);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BleXsGatt: RefreshHardwareVerifyOnly QueryDeviceDesc", ex);
        }

        bool? verified = null;
        if (!string.IsNullOrEmpty(desc))
        {
            try
            {
                verified = HardwareVerify(desc, timeoutMs);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BleXsGatt: RefreshHardwareVerifyOnly HardwareVerify", ex);
            }
        }

        return (desc, verified);
    }

    /// <summary>
    /// 单 GATT 会话内 RTT 探针（摘要）+ DeviceDesc。requireLinkQuality 为 false 时跳过探针，仅读 DeviceDesc。
    /// </summary>
    public (bool SessionOk, string? DeviceDesc, bool? HardwareVerified, int ResponseMs, int? LinkLastRssiDbm, int? LinkAvgRttMs, string? LinkQualityLabel) VerifySessionWithCommandProbe(
        int probeCount = 10,
        int timeoutMs = 2000,
        bool requireLinkQuality = true)
    {
        // Runs the link probe when asked, then reads the description. On every path
        // HardwareVerified comes back null, and ResponseMs carries the slowest probe round trip.
        if (_disposed || !IsConnected)
        {
            return (false, null, null, 0, null, null, null);
        }

        int cmdMsMax = 0;
        int? linkAvgRttMs = null;
        int? linkLastRssiDbm = null;
        string? linkQualityLabel = null;
        if (requireLinkQuality)
        {
            // Link quality needs at least one probe, so a count of 0 or less fails before sending.
            if (probeCount <= 0)
            {
                return (false, null, null, 0, null, null, null);
            }

            (bool linkOk, int rttMax, int? avgRtt, int? rssiDbm, string? qLabel) = ProbeBleLinkQuality(
                probeCount,
                timeoutMs);
            // A failed probe returns the partial statistics gathered so far, with no description
            // query.
            if (!linkOk)
            {
                return (false, null, null, rttMax, rssiDbm, avgRtt, qLabel);
            }

            cmdMsMax = rttMax;
            linkLastRssiDbm = rssiDbm;
            linkAvgRttMs = avgRtt;
            linkQualityLabel = qLabel;
        }

        string? desc = null;
        try
        {
            desc = QueryDeviceDesc(timeoutMs);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BleXsGatt: VerifySession QueryDeviceDesc", ex);
        }

        // SessionOk is true here even if the description query returned null or threw.
        return (true, desc, null, cmdMsMax, linkLastRssiDbm, linkAvgRttMs, linkQualityLabel);
    }

    /// <summary>链路探针：返回单次最大响应时间、修剪平均 RTT、RSSI 与质量标签。
    /// 判据：去首尾极值后修剪均值 &gt; 32ms 判失败；≤32ms excellent，≤45ms good，否则 poor。至少 3 个样本。</summary>
    public (bool Ok, int ResponseMsMax, int? LinkAvgRttMs, int? LinkLastRssiDbm, string? LinkQualityLabel)
        ProbeBleLinkQuality(int probeCount = 10, int timeoutMs = 2000)
    {
        if (_disposed || !IsConnected || probeCount <= 0)
        {
            return (false, 0, null, null, null);
        }

        byte[] cmd = HidFdCommandProtocol.BuildBleLinkPing();
        int cmdMsMax = 0;
        int? rssiDbm = null;
        // Up to 16 samples live on the stack, and larger counts use a heap array.
        Span<int> rttBuf = probeCount <= 16 ? stackalloc int[probeCount] : new int[probeCount];
        int rttCount = 0;

        for (int i = 0; i < probeCount; i++)
        {
            byte[]? resp = SendCommand(cmd, timeoutMs);
            // Read right after the send. For a null reply it is 0, and that value is never
            // recorded.
            int cmdMs = LastCommandRttMs;
            if (resp == null)
            {
                // The first missing reply ends the probe. The samples so far still give an
                // average, but the label is "poor".
                string? failLabel = ClassifyLinkQuality(false, rttBuf.Slice(0, rttCount), out int? failAvg);
                return (false, cmdMsMax, failAvg, rssiDbm, failLabel);
            }

            if (!HidFdCommandProtocol.TryParseBleLinkPingResponse(cmd, resp, out sbyte rssi, out byte status))
            {
                string? failLabel = ClassifyLinkQuality(false, rttBuf.Slice(0, rttCount), out int? failAvg);
                return (false, cmdMsMax, failAvg, rssiDbm, failLabel);
            }

            // RSSI is kept only when the status byte is 0. The last such value wins.
            if (status == 0)
            {
                rssiDbm = rssi;
            }

            cmdMsMax = Math.Max(cmdMsMax, cmdMs);
            rttBuf[rttCount++] = cmdMs;
        }

        ReadOnlySpan<int> rtts = rttBuf.Slice(0, rttCount);
        // Example: RTTs 20, 25, 30, 90 give a sum of 165. Removing 20 and 90 leaves 55, and 55 / 2
        // = 27, which is at most 32, so the session passes and is labelled "excellent".
        bool sessionOk = TryEvaluateCommandProbeStats(rtts, out _);
        string? label = ClassifyLinkQuality(sessionOk, rtts, out int? avgRttMs);
        return (sessionOk, cmdMsMax, avgRttMs, rssiDbm, label);
    }

    /// <summary>
    /// A failed session is always "poor" and still reports an average when samples exist. A passing
    /// session is labelled from its trimmed average. With no samples and a passing session, both
    /// results are null.
    /// </summary>
    private static string? ClassifyLinkQuality(bool sessionOk, ReadOnlySpan<int> rtts, out int? avgRttMs)
    {
        avgRttMs = null;
        if (rtts.Length == 0)
        {
            return sessionOk ? null : "poor";
        }
        if (!TryComputeTrimmedAvgRtt(rtts, out int avg, out _, out _, out _))
        {
            return sessionOk ? null : "poor";
        }
        avgRttMs = avg;
        if (!sessionOk)
        {
            return "poor";
        }
        return ClassifyAvgRttLabel(avg);
    }

    /// <summary>
    /// With 3 or more samples, one minimum and one maximum are removed before dividing. Integer
    /// division truncates. Example: 10, 20, 60 gives (90 - 10 - 60) / 1 = 20. Two samples are
    /// averaged plainly, and zero samples return false.
    /// </summary>
    private static bool TryComputeTrimmedAvgRtt(ReadOnlySpan<int> rtts, out int avg, out int min, out int max, out int trimmedN)
    {
        avg = 0;
        min = int.MaxValue;
        max = int.MinValue;
        trimmedN = 0;
        if (rtts.Length == 0)
        {
            return false;
        }
        int sum = 0;
        for (int i = 0; i < rtts.Length; i++)
        {
            int r = rtts[i];
            sum += r;
            if (r < min) min = r;
            if (r > max) max = r;
        }
        if (rtts.Length >= 3)
        {
            trimmedN = rtts.Length - 2;
            avg = (sum - min - max) / trimmedN;
        }
        else
        {
            trimmedN = rtts.Length;
            avg = sum / rtts.Length;
        }
        return true;
    }

    /// <summary>
    /// The thresholds are inclusive: 32 or less is excellent, 33 to 45 is good, and 46 or more is
    /// poor.
    /// </summary>
    private static string ClassifyAvgRttLabel(int avgRttMs)
    {
        if (avgRttMs <= 32)
        {
            return "excellent";
        }
        if (avgRttMs <= 45)
        {
            return "good";
        }
        return "poor";
    }

    /// <summary>
    /// 探针的 RTT 判据：样本少于 3 个，或去首尾极值后的修剪均值 &gt; 32ms 即判失败。
    /// </summary>
    private static bool TryEvaluateCommandProbeStats(ReadOnlySpan<int> rtts, out string failReason)
    {
        // Fewer than 3 samples fail even when every RTT is small. Example: n = 2 gives the reason
        // "n=2<3". The failReason text goes only to the out parameter.
        failReason = string.Empty;
        if (rtts.Length == 0)
        {
            failReason = "no rtts";
            return false;
        }
        if (rtts.Length < 3)
        {
            failReason = $"n={rtts.Length}<3";
            return false;
        }
        if (!TryComputeTrimmedAvgRtt(rtts, out int avg, out int min, out int max, out int trimmedN))
        {
            failReason = "no rtts";
            return false;
        }
        if (avg > 32)
        {
            failReason = $"trimmed avg={avg}ms>32 n={trimmedN} (drop min={min} max={max})";
            return false;
        }
        return true;
    }

    /// <summary>HID-FD <c>&lt;&lt;</c> 响应含校验和、实测面积与协同墙列表。</summary>
    public (WbCollaborativeInfo? CollaborativeInfo,
        ushort FirmwareChecksum,
        ushort BleFirmwareChecksum,
        int ProbeWidthMm,
        int ProbeHeightMm) RefreshCollaborativeLayout(int timeoutMs = 2000)
    {
        // All zeros with a null layout when not connected. Exceptions are logged, and the zeroed
        // defaults are returned.
        if (_disposed || !IsConnected)
        {
            return (null, 0, 0, 0, 0);
        }

        ushort fw = 0;
        ushort bfw = 0;
        int w = 0;
        int h = 0;
        WbCollaborativeInfo? info = null;
        try
        {
            info = QueryCollaborativeInfo(out fw, out w, out h, out bfw, timeoutMs);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BleXsGatt: RefreshCollaborativeLayout QueryCollaborative", ex);
        }

        return (info, fw, bfw, w, h);
    }

    public HidDeviceInfo RefreshDeviceInfo(int timeoutMs = 2000)
    {
        // The path is "BLE:" plus the device id, and it is set even in the disconnected result.
        string path = "BLE:" + DeviceId;
        if (_disposed || !IsConnected)
        {
            return new HidDeviceInfo
            {
                DevicePath = path,
                IsConnected = false
            };
        }

        int? bleRssiDbm = null;
        int? bleLinkAvgRtt = null;
        string? bleLinkQualityLabel = null;
        // Runs 4 link pings, then the description, verification and collaborative query, each its
        // own round trip with its own timeoutMs. Each step has its own try block, so one failure
        // leaves the others running.
        try
        {
            (_, _, int? avgRtt, int? rssiDbm, string? qLabel) = ProbeBleLinkQuality(
                4,
                timeoutMs);
            bleRssiDbm = rssiDbm;
            bleLinkAvgRtt = avgRtt;
            bleLinkQualityLabel = qLabel;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BleXsGatt: RefreshDeviceInfo LinkProbe", ex);
        }

        string? deviceDesc = null;
        try
        {
            deviceDesc = QueryDeviceDesc(timeoutMs);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BleXsGatt: RefreshDeviceInfo QueryDeviceDesc", ex);
        }

        bool? hardwareVerified = null;
        if (!string.IsNullOrEmpty(deviceDesc))
        {
            try
            {
                hardwareVerified = HardwareVerify(deviceDesc, timeoutMs);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BleXsGatt: RefreshDeviceInfo HardwareVerify", ex);
            }
        }

        ushort fw = 0;
        ushort bleFw = 0;
        int width = 0;
        int height = 0;
        WbCollaborativeInfo? collaborative = null;
        try
        {
            collaborative = QueryCollaborativeInfo(out fw, out width, out height, out bleFw, timeoutMs);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BleXsGatt: RefreshDeviceInfo QueryCollaborative", ex);
        }

        // Checksum gets the firmware checksum and FirmwareChecksum gets the BLE firmware checksum,
        // both from the collaborative reply.
        return new HidDeviceInfo
        {
            DevicePath = path,
            ProductName = string.IsNullOrWhiteSpace(DeviceName) ? "Jaltavel" : DeviceName,
            VendorId = 0,
            ProductId = 0,
            IsConnected = true,
            WidthMm = width,
            HeightMm = height,
            Checksum = fw,
            FirmwareChecksum = bleFw,
            BleRssiDbm = bleRssiDbm,
            BleLinkAvgRttMs = bleLinkAvgRtt,
            BleLinkQualityLabel = bleLinkQualityLabel,
            DeviceDesc = deviceDesc,
            HardwareVerified = hardwareVerified,
            CollaborativeInfo = collaborative
        };
    }

    /// <summary>
    /// 读协同墙配置（同一次响应中另带 BLE 固件校验和）。
    /// </summary>
    public WbCollaborativeInfo? QueryCollaborativeInfo(
        out ushort firmwareChecksum,
        out int boardPhysicalWidthMm,
        out int boardPhysicalHeightMm,
        out ushort bleFirmwareChecksum,
        int timeoutMs = 3000)
    {
        // The outputs are zeroed first, so a missing reply leaves them at 0 and returns null.
        firmwareChecksum = 0;
        bleFirmwareChecksum = 0;
        boardPhysicalWidthMm = 0;
        boardPhysicalHeightMm = 0;
        byte[] cmd = HidFdCommandProtocol.BuildQueryCollaborativeInfo();
        byte[]? resp = SendCommand(cmd, timeoutMs);
        return resp == null
            ? null
            : HidFdCommandProtocol.TryParseCollaborativeResponse(
                cmd,
                resp,
                out firmwareChecksum,
                out boardPhysicalWidthMm,
                out boardPhysicalHeightMm,
                out bleFirmwareChecksum);
    }

    /// <summary>不关心 BLE 校验和时使用。</summary>
    public WbCollaborativeInfo? QueryCollaborativeInfo(
        out ushort firmwareChecksum,
        out int boardPhysicalWidthMm,
        out int boardPhysicalHeightMm,
        int timeoutMs = 3000)
    {
        // Same query, with the BLE firmware checksum discarded.
        return QueryCollaborativeInfo(
            out firmwareChecksum,
            out boardPhysicalWidthMm,
            out boardPhysicalHeightMm,
            out _,
            timeoutMs);
    }

    public async Task<WbCollaborativeInfo?> QueryCollaborativeInfoAsync(
        int timeoutMs = 3000,
        CancellationToken cancellationToken = default)
    {
        // There is no connection check here, because SendCommandAsync returns null when not
        // connected.
        byte[] cmd = HidFdCommandProtocol.BuildQueryCollaborativeInfo();
        byte[]? resp = await SendCommandAsync(cmd, timeoutMs, cancellationToken).ConfigureAwait(false);
        // A missing reply is passed to the parser as an empty array, so the parser decides the
        // result.
        return HidFdCommandProtocol.TryParseCollaborativeResponse(
            cmd,
            resp ?? Array.Empty<byte>(),
            out _,
            out _,
            out _,
            out _);
    }

    public bool SetBoardPosition(BoardPosition position, int timeoutMs = 3000)
    {
        byte[] cmd = HidFdCommandProtocol.BuildSetBoardPosition(position);
        byte[]? resp = SendCommand(cmd, timeoutMs);
        // True only when the reply acknowledges this exact command.
        return resp != null && HidFdCommandProtocol.IsCommandAck(cmd, resp);
    }

    public void Dispose()
    {
        // The _disposed flag makes repeat calls do nothing.
        if (_disposed)
        {
            return;
        }

        _disposed = true;
        // The flag is set first so IsConnected turns false and new commands bail out. The pending
        // waiter is then completed with null so a blocked sender returns.
        CancelPendingResponse(null);
        if (_responseCharacteristic != null)
        {
            _responseCharacteristic.ValueChanged -= OnResponseValueChanged;
        }

        if (_device != null)
        {
            _device.ConnectionStatusChanged -= OnConnectionStatusChanged;
            _device.GattServicesChanged -= OnGattServicesChanged;
        }

        ReleaseGattService();

        if (_gattSession != null)
        {
            try
            {
                // Clearing the flag may throw on a closed session. That error is ignored so
                // disposal continues.
                _gattSession.MaintainConnection = false;
            }
            catch
            {
            }

            _gattSession.Dispose();
            _gattSession = null;
        }

        _device?.Dispose();
        _device = null;
        // Disposed last. A sender still inside its try block tolerates ObjectDisposedException
        // when it releases the gate.
        _sendGate.Dispose();
    }

    /// <summary>
    /// Takes and clears the waiter under the lock, then completes it outside the lock, so it runs
    /// at most once per command. Every call in this class passes null.
    /// </summary>
    private void CancelPendingResponse(byte[]? result)
    {
        TaskCompletionSource<byte[]?>? waiter;
        lock (_responseLock)
        {
            waiter = _responseWaiter;
            _responseWaiter = null;
        }

        waiter?.TrySetResult(result);
    }

    private static byte[] PadCommand(byte[] command)
    {
        // Example: a 5-byte command fills bytes 0 to 4, and bytes 5 to 63 stay zero. Anything past
        // 64 bytes is cut off.
        byte[] packet = new byte[64];
        Array.Copy(command, packet, Math.Min(command.Length, packet.Length));
        return packet;
    }

    private static byte[] ReadPacket(IBuffer buffer)
    {
        if (buffer.Length == 0)
        {
            // An empty notification becomes 64 zero bytes, so byte 2 is 0 and it cannot pass the
            // reply check.
            return new byte[64];
        }

        using DataReader reader = DataReader.FromBuffer(buffer);
        byte[] raw = new byte[(int)buffer.Length];
        reader.ReadBytes(raw);
        // Longer notifications are truncated to 64 bytes, and shorter ones are zero-padded through
        // PadCommand.
        if (raw.Length >= 64)
        {
            byte[] packet = new byte[64];
            Array.Copy(raw, packet, 64);
            return packet;
        }

        return PadCommand(raw);
    }
}
