/*
 * Keeps a single BLE GATT touch session to a board and mirrors it into the shared device list
 * through the context. All WinRT work runs on one STA host. Pairing-window methods start and stop
 * a nearby scan and post connect, unpair and disconnect work to that host. A connect request flows
 * through PrepareReconnectToAddress, then ScheduleBleTouchReconnect, then
 * EnsureBleTouchSessionAsync, which tries the cached target, then a quick discovery, and otherwise
 * discards the session. Queued work captures a reconnect generation that every teardown or switch
 * bumps, so overtaken work drops out. Per-path device info in _bleDevices is merged under
 * _bleLock, and touch input is forwarded only for the current verified, non-duplicate session.
 */
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using Windows.Devices.Bluetooth;
using Windows.Devices.Bluetooth.Advertisement;
using Windows.Networking;
using Windows.Storage.Streams;

namespace CalmeFen.HidDevice;

/// <summary>BLE 长连接承载 <see cref="DeviceManager"/> 既有 FD 串口命令；<see cref="BleWinRtStaHost"/> 统一 STA。</summary>
public sealed class BleDeviceManager : IDisposable
{
    /// <summary>
    /// Supplies device indexes, the verified-path set, USB checksum checks and the
    /// layout/device-list notifications; the constructor rejects null.
    /// </summary>
    private readonly IDeviceManagerContext _ctx;

    /// <summary>
    /// Null until StartStaHost and again after Dispose; most public entry points return false, an
    /// empty list or a failed result while it is null.
    /// </summary>
    private BleWinRtStaHost? _bleStaHost;
    /// <summary>
    /// The live GATT client. Only EnsureBleTouchSessionAsync installs one, and
    /// TearDownBleTouchClient nulls it before disposing it.
    /// </summary>
    private BleXsGattClient? _bleTouchClient;
    /// <summary>
    /// A 0/1 slot claimed by compare-exchange in ScheduleBleTouchReconnect, so at most one
    /// EnsureBleTouchSessionAsync is queued at a time; it is released in that method's finally
    /// block and by paths that cancel reconnects.
    /// </summary>
    private int _bleTouchConnectInFlight;
    /// <summary>
    /// A 0/1 guard shared by TryRefreshBleTouchDeviceInfo, TryRefreshBleTouchHardwareVerifyOnly and
    /// RefreshBleTouchLayoutDeferredAsync, so only one of them queries the device at once; a loser
    /// returns without retrying.
    /// </summary>
    private int _bleDeviceInfoRefreshInFlight;
    /// <summary>
    /// Becomes true once the cache holds a verified entry with a non-empty description, which makes
    /// NeedsTouchUartInfoRefresh answer false; teardown and RefreshDeviceListCache reset it.
    /// </summary>
    private bool _bleTouchUartSessionReady;
    /// <summary>
    /// Bumped by every teardown, switch, disconnect and discard. Scheduled work captures the value
    /// and IsStaleReconnect drops it once the value has moved on.
    /// </summary>
    private long _bleTouchReconnectGeneration;
    /// <summary>
    /// While non-null, IsAwaitingReconnect is true. StopBleAdvertisementWatch nulls it and unhooks
    /// the handler.
    /// </summary>
    private Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher? _bleAdvWatcher;
    /// <summary>
    /// The only advertiser address OnBleAdvertisementReceived reacts to; StartStaHost resets it to
    /// 0.
    /// </summary>
    private ulong _bleAdvWatchAddress;
    /// <summary>
    /// The reconnect generation the watch belongs to; a hit is ignored once
    /// _bleTouchReconnectGeneration differs from it.
    /// </summary>
    private long _bleAdvWatchGeneration;
    /// <summary>
    /// Environment.TickCount64 of the last accepted advertisement hit, used for the 2000 ms
    /// debounce.
    /// </summary>
    private long _bleAdvLastHitTick;
    /// <summary>
    /// A 0/1 flag. When it is set, the next ScheduleBleTouchReconnect may run while a watch is
    /// alive and uses TouchReconnectConnectTimeoutMs instead of 8000 ms; that call consumes it by
    /// zeroing it.
    /// </summary>
    private int _bleAdvReconnectArmed;
    /// <summary>断线时记录的目标地址；没有缓存地址时重连以此兜底。</summary>
    private ulong _bleAdvWatchTargetAddress;
    /// <summary>
    /// A lock-free 0/1 mirror of the current entry's USB-duplicate state; BleTouchInputIndex reads
    /// it on every frame.
    /// </summary>
    private int _suppressTouchAsUsbDuplicate;
    /// <summary>
    /// Set to 1 while DiscardSessionAndRetryAsync runs, so Disconnected events caused by its own
    /// teardown do not start link-lost handling.
    /// </summary>
    private int _bleDiscardSessionActive;
    /// <summary>
    /// Set to 1 by BeginPairingUi and reset to 0 in the finally block of EndPairingUi.
    /// </summary>
    private int _blePairingUiActive;
    /// <summary>
    /// Created lazily on the STA by StartPairingScan and disposed only by Dispose, so repeated
    /// scans reuse one session.
    /// </summary>
    private BleXsGattPairing? _pairingSession;
    /// <summary>
    /// Set once by Dispose; posted async work checks it after each wait and stops.
    /// </summary>
    private bool _disposed;
    /// <summary>
    /// The caller's nearby-list callback; a later StartPairingScan replaces it.
    /// </summary>
    private Action? _pairingNearbyChanged;

    /// <summary>仅在链路仍连着且原因为 <c>probe-reject</c> / <c>connect-fail</c> 时，请求断开协议栈链路。</summary>
    private static bool ShouldRequestBleStackDisconnect(string reason, bool isConnected)
    {
        // A link that is already down needs no stack disconnect. For example, ("connect-fail",
        // true) returns true, while ("connect-fail", false) or ("disconnect", true) return false.
        if (!isConnected)
            return false;
        return string.Equals(reason, "probe-reject", StringComparison.Ordinal)
            || string.Equals(reason, "connect-fail", StringComparison.Ordinal);
    }

    /// <summary>
    /// Zeroes the armed flag atomically, so the next schedule falls back to the 8000 ms default
    /// timeout and is blocked while a watch is alive.
    /// </summary>
    private void ClearAdvReconnectArmed(string reason)
    {
        Interlocked.Exchange(ref _bleAdvReconnectArmed, 0);
    }

    /// <summary>
    /// Marks the next ScheduleBleTouchReconnect as advertisement-triggered.
    /// </summary>
    private void ArmAdvReconnect(string reason)
    {
        Interlocked.Exchange(ref _bleAdvReconnectArmed, 1);
    }

    /// <summary>
    /// A schedule captured at generation 5 becomes stale as soon as any teardown moves the counter
    /// to 6.
    /// </summary>
    private bool IsStaleReconnect(long scheduleGeneration)
        => scheduleGeneration != Interlocked.Read(ref _bleTouchReconnectGeneration);
    /// <summary>
    /// Guards _bleDevices only; the session fields beside it are read without this lock.
    /// </summary>
    private readonly object _bleLock = new();
    /// <summary>与 USB 共用数字 <c>deviceIndex</c>；键为 <c>BLE:{DeviceId}</c>。</summary>
    private readonly Dictionary<string, HidDeviceInfo> _bleDevices = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// -1 means no index is allocated. EnsureBleTouchSessionAsync allocates one from the context
    /// only when it is negative, so a reconnect after link loss reuses the same index; switch,
    /// unpair, disconnect and Dispose reset it.
    /// </summary>
    private int _bleTouchDeviceIndex = -1;
    /// <summary>
    /// "BLE:" plus the client DeviceId, or empty with no session; it is the key into _bleDevices
    /// and into the verified-path set.
    /// </summary>
    private string _bleTouchDevicePath = string.Empty;
    /// <summary>
    /// The connect timeout EnsureBleTouchSessionAsync will use; ScheduleBleTouchReconnect picks it
    /// per attempt.
    /// </summary>
    private int _bleEnsureConnectTimeoutMs = 8000;

    internal BleDeviceManager(IDeviceManagerContext context)
    {
        // Fails fast with ArgumentNullException rather than on first use.
        _ctx = context ?? throw new ArgumentNullException(nameof(context));
    }

    /// <summary>启动 BLE WinRT STA 宿主。</summary>
    public void StartStaHost()
    {
        // Idempotent: a second call keeps the running host.
        if (_bleStaHost is not null)
            return;
        _bleStaHost = new BleWinRtStaHost();
        _bleStaHost.Start();
        // A fresh host starts with no advertisement watch target.
        _bleAdvWatchAddress = 0;
        _bleAdvWatchGeneration = 0;
    }

    /// <summary>配对窗口：停广告 watch、清除广告重连标记。</summary>
    public void BeginPairingUi()
    {
        // Stopping the watch and disarming here keeps a background reconnect from firing while the
        // user is choosing a board.
        Interlocked.Exchange(ref _blePairingUiActive, 1);
        StopBleAdvertisementWatch();
        ClearAdvReconnectArmed("pairing UI");
    }

    /// <summary>退出配对窗口：停止配对扫描（在 <see cref="BeginPairingUi"/> 之后调用）。</summary>
    public void EndPairingUi()
    {
        // StopPairingScan may throw; the finally block still clears the pairing-window flag.
        try
        {
            StopPairingScan();
        }
        finally
        {
            Interlocked.Exchange(ref _blePairingUiActive, 0);
        }
    }

    /// <summary>配对窗口：扫描附近未配对 XS Board（<see cref="BluetoothLEAdvertisementWatcher"/>）。</summary>
    public bool StartPairingScan(Action? onNearbyChanged)
    {
        // After Dispose or before StartStaHost no scan can start.
        if (_disposed || _bleStaHost is null)
            return false;
        // Runs before the scan so the reconnect watch is already stopped; every failure path below
        // undoes it with EndPairingUi.
        BeginPairingUi();
        var started = false;
        bool ran;
        try
        {
            // Session creation, handler wiring and StartScan all run on the STA with a 3000 ms
            // limit. Removing the bridge before adding it keeps repeated calls from attaching it
            // twice.
            ran = _bleStaHost.TryRunSync(() =>
            {
                _pairingSession ??= new BleXsGattPairing();
                _pairingSession.NearbyChanged -= OnPairingNearbyChangedBridge;
                _pairingNearbyChanged = onNearbyChanged;
                _pairingSession.NearbyChanged += OnPairingNearbyChangedBridge;
                started = _pairingSession.StartScan();
                return true;
            }, 3000, out _);
        }
        catch (Exception)
        {
            // An exception from the STA call is treated the same as a run that did not complete.
            ran = false;
        }
        // Either the STA run failed or StartScan returned false; both leave the pairing window
        // closed.
        if (!ran || !started)
        {
            EndPairingUi();
            return false;
        }
        return true;
    }

    /// <summary>
    /// Callback exceptions are logged and swallowed, so they do not propagate into the pairing
    /// session raising NearbyChanged.
    /// </summary>
    private void OnPairingNearbyChangedBridge()
    {
        try
        {
            _pairingNearbyChanged?.Invoke();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BLE: pairing NearbyChanged", ex);
        }
    }

    public void StopPairingScan()
    {
        // Snapshot, because Dispose nulls the field.
        var sta = _bleStaHost;
        if (sta is null)
        {
            // With no host, the scan is stopped directly on the calling thread.
            _pairingSession?.StopScan();
            return;
        }
        // On the STA the bridge is unhooked before StopScan. If the STA run reports failure,
        // StopScan is called on the calling thread instead.
        if (!sta.TryRunSync(() =>
        {
            if (_pairingSession is not null)
            {
                _pairingSession.NearbyChanged -= OnPairingNearbyChangedBridge;
                _pairingSession.StopScan();
            }
            return true;
        }, 3000, out _))
        {
            _pairingSession?.StopScan();
        }
    }

    /// <summary>配对窗口：附近广告快照。</summary>
    public IReadOnlyList<BlePairingDeviceItem> GetPairingNearbySnapshot()
        => _pairingSession?.GetNearbySnapshot() ?? Array.Empty<BlePairingDeviceItem>();

    /// <summary>已配对的 Xs Board 列表。</summary>
    public Task<IReadOnlyList<BlePairingDeviceItem>> GetPairedXsBoardsAsync()
    {
        // Continuations run asynchronously, so awaiting callers do not resume inline on the STA
        // thread when the result is set.
        var tcs = new TaskCompletionSource<IReadOnlyList<BlePairingDeviceItem>>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var sta = _bleStaHost;
        if (sta is null)
        {
            // No host means an empty list, not an exception.
            tcs.SetResult(Array.Empty<BlePairingDeviceItem>());
            return tcs.Task;
        }
        // The task is completed by TrySetResult in both branches; a listing error is logged and
        // reported as an empty list, never as a faulted task.
        sta.PostFireAndForget(async () =>
        {
            try
            {
                var list = await BleXsGattPairing.ListPairedXsBoardsAsync().ConfigureAwait(true);
                tcs.TrySetResult(list);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BLE: GetPairedXsBoards", ex);
                tcs.TrySetResult(Array.Empty<BlePairingDeviceItem>());
            }
        });
        return tcs.Task;
    }

    /// <summary>选定设备：写入发现缓存并排队重连（不等待连接结果）。</summary>
    public Task<(bool Ok, string? Message)> ConnectXsBoardAsync(ulong bluetoothAddress)
    {
        // The returned task reports only that a reconnect was queued; the connection outcome is
        // never awaited.
        var tcs = new TaskCompletionSource<(bool, string?)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var sta = _bleStaHost;
        if (sta is null)
        {
            tcs.SetResult((false, "BLE host not started"));
            return tcs.Task;
        }
        // Address 0 is rejected here because the reconnect path uses 0 to mean no known target.
        if (bluetoothAddress == 0)
        {
            tcs.SetResult((false, "invalid address"));
            return tcs.Task;
        }
        sta.PostFireAndForget(async () =>
        {
            try
            {
                // The scan stops and the chosen board leaves the nearby list before the scanner's
                // discovery cache is seeded with its address, ahead of the reconnect being
                // scheduled.
                StopPairingScan();
                _pairingSession?.RemoveNearby(bluetoothAddress);
                BleXsGattDeviceScanner.SeedDiscoveryCache(bluetoothAddress, "Jaltavel", null);
                PrepareReconnectToAddress(bluetoothAddress, "connect");
                tcs.TrySetResult((true, "scheduled"));
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BLE: ConnectXsBoard", ex);
                tcs.TrySetResult((false, ex.Message));
            }
            // Only makes the posted lambda asynchronous; all the work above is synchronous.
            await Task.CompletedTask.ConfigureAwait(false);
        });
        return tcs.Task;
    }

    /// <summary>切换到指定地址：已连着别的设备时先拆掉当前会话，再排队重连。</summary>
    private void PrepareReconnectToAddress(ulong bluetoothAddress, string reason)
    {
        // Snapshot of the client; a connection to a different address is torn down first and
        // removed from the device list.
        var client = _bleTouchClient;
        if (client?.IsConnected == true && client.BluetoothAddress != bluetoothAddress)
        {
            // Invalidates anything scheduled against the old board before it is torn down.
            Interlocked.Increment(ref _bleTouchReconnectGeneration);
            TearDownBleTouchClient();
            _bleTouchDeviceIndex = -1;
            _bleTouchDevicePath = string.Empty;
            _ctx.InvalidateLayoutCache("BLE " + reason + " switch");
            _ctx.NotifyDeviceListChanged("BLE " + reason + " switch");
        }
        // Always bumped again, so a connect attempt already in flight for any board becomes stale.
        // For example, switching from A at generation 3 goes to 4 for the teardown and 5 here, and
        // the new schedule captures 5.
        Interlocked.Increment(ref _bleTouchReconnectGeneration);
        // Releases the in-flight slot so the stale attempt cannot block the new schedule.
        Interlocked.Exchange(ref _bleTouchConnectInFlight, 0);
        ClearAdvReconnectArmed(reason);
        StopBleAdvertisementWatch();
        // Already connected to the requested address, so nothing is scheduled.
        if (_bleTouchClient?.IsConnected == true && _bleTouchClient.BluetoothAddress == bluetoothAddress)
            return;
        ScheduleBleTouchReconnect();
    }

    /// <summary>
    /// 解绑单个已配对设备。
    /// 若解绑的正是当前连着的设备，立即断开 GATT + 清空状态。
    /// </summary>
    public Task<(bool Ok, string? Message)> UnpairXsBoardAsync(ulong bluetoothAddress, int? timeoutMs = null)
    {
        // Completes with the unpair result; only a successful unpair of the current board tears
        // the session down.
        var tcs = new TaskCompletionSource<(bool, string?)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var sta = _bleStaHost;
        if (sta is null)
        {
            tcs.SetResult((false, "BLE host not started"));
            return tcs.Task;
        }
        sta.PostFireAndForget(async () =>
        {
            try
            {
                // Captured before the await, and compared by address only, whether or not that
                // client is still connected.
                var wasCurrent = _bleTouchClient is not null && _bleTouchClient.BluetoothAddress == bluetoothAddress;
                var result = await BleXsGattPairing.UnpairByAddressAsync(bluetoothAddress, timeoutMs).ConfigureAwait(true);
                if (result.ok)
                {
                    // Clears the scanner's discovery cache, so the next connect starts from
                    // discovery rather than the removed board.
                    BleXsGattDeviceScanner.ClearDiscoveryCache();
                    if (wasCurrent)
                    {
                        TearDownBleTouchClient();
                        _bleTouchDeviceIndex = -1;
                        _bleTouchDevicePath = string.Empty;
                        _ctx.InvalidateLayoutCache("BLE unpair");
                        _ctx.NotifyDeviceListChanged("BLE unpair");
                    }
                }
                tcs.TrySetResult(result);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BLE: UnpairXsBoard", ex);
                tcs.TrySetResult((false, ex.Message));
            }
        });
        return tcs.Task;
    }

    /// <summary>当前连着哪块 BLE Xs Board（配对窗口用于把已连上的那行标成「已连接」）。未连接时返回 null。</summary>
    public BlePairingDeviceItem? TryGetConnectedXsBoard()
    {
        // Reads the field once, so a concurrent teardown cannot null it between the checks below.
        var client = _bleTouchClient;
        if (client?.IsConnected != true)
            return null;
        var productName = client.DeviceName;
        if (string.IsNullOrWhiteSpace(productName))
        {
            // GATT 还没 RefreshDeviceInfo：落回快照里缓存的名字（仅显示用，不影响身份）。
            lock (_bleLock)
            {
                if (!string.IsNullOrEmpty(_bleTouchDevicePath)
                    && _bleDevices.TryGetValue(_bleTouchDevicePath, out var cached)
                    && !string.IsNullOrWhiteSpace(cached.ProductName))
                    productName = cached.ProductName;
            }
        }
        // The name falls back from the client name to the cached product name, then to the literal
        // "Jaltavel".
        if (string.IsNullOrWhiteSpace(productName))
            productName = "Jaltavel";
        // Identity comes from the live client: its address and DeviceId.
        return new BlePairingDeviceItem(client.BluetoothAddress, productName, null, client.DeviceId);
    }

    /// <summary>
    /// Completes with (true, "not connected") or (true, "disconnected"), or with (false, message)
    /// on an exception. In every case pending reconnects are cancelled and none is scheduled
    /// afterwards.
    /// </summary>
    public Task<(bool Ok, string? Message)> DisconnectXsBoardAsync()
    {
        var tcs = new TaskCompletionSource<(bool, string?)>(
            TaskCreationOptions.RunContinuationsAsynchronously);
        var sta = _bleStaHost;
        if (sta is null)
        {
            tcs.SetResult((false, "BLE host not started"));
            return tcs.Task;
        }
        sta.PostFireAndForget(async () =>
        {
            try
            {
                // Even without a link, a queued or watch-driven reconnect is cancelled: the
                // generation is bumped, the in-flight slot is freed and the watch is stopped.
                if (_bleTouchClient?.IsConnected != true)
                {
                    Interlocked.Increment(ref _bleTouchReconnectGeneration);
                    Interlocked.Exchange(ref _bleTouchConnectInFlight, 0);
                    ClearAdvReconnectArmed("pairing disconnect");
                    StopBleAdvertisementWatch();
                    tcs.TrySetResult((true, "not connected"));
                    return;
                }

                // The generation is bumped before teardown, so a connect queued earlier finds
                // itself stale instead of reconnecting the board the user just dropped.
                Interlocked.Increment(ref _bleTouchReconnectGeneration);
                ClearAdvReconnectArmed("pairing disconnect");
                StopBleAdvertisementWatch();
                Interlocked.Exchange(ref _bleTouchConnectInFlight, 0);

                // The teardown unhooks Disconnected before disposing, so this intentional drop
                // does not start link-lost handling.
                TearDownBleTouchClient();
                _bleTouchDeviceIndex = -1;
                _bleTouchDevicePath = string.Empty;
                _ctx.InvalidateLayoutCache("BLE pairing disconnect");
                _ctx.NotifyDeviceListChanged("BLE pairing disconnect");
                tcs.TrySetResult((true, "disconnected"));
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BLE: DisconnectXsBoard", ex);
                tcs.TrySetResult((false, ex.Message));
            }
            await Task.CompletedTask.ConfigureAwait(false);
        });
        return tcs.Task;
    }

    /// <summary>已连接但缓存的 UART 信息仍不完整时，允许一次设备侧刷新。</summary>
    private bool NeedsTouchUartInfoRefresh()
    {
        // Once the session is marked ready, it skips both the cache lookup and the lock.
        if (Volatile.Read(ref _bleTouchUartSessionReady))
            return false;
        // Needs a live client and a path; with either missing there is nothing to refresh.
        if (_bleTouchClient?.IsConnected != true || string.IsNullOrEmpty(_bleTouchDevicePath))
            return false;
        lock (_bleLock)
        {
            _bleDevices.TryGetValue(_bleTouchDevicePath, out var cached);
            return IsTouchUartInfoIncomplete(cached);
        }
    }

    /// <summary>未验真或描述为空，都视为不完整。</summary>
    private static bool IsTouchUartInfoIncomplete(HidDeviceInfo? info)
    {
        // A missing entry counts as incomplete. For example, DeviceDesc "X" with HardwareVerified
        // null is still incomplete, because only true passes.
        if (info is null)
            return true;
        return string.IsNullOrEmpty(info.DeviceDesc) || info.HardwareVerified != true;
    }

    /// <summary>判断设备信息是否有需要发布到 UI 的实质变化。</summary>
    private static bool BleTouchInfoMateriallyChanged(HidDeviceInfo? before, HidDeviceInfo? after)
    {
        // before null with after present counts as a change; a null after never does.
        if (before is null || after is null)
            return after is not null;
        if (before.HardwareVerified != after.HardwareVerified)
            return true;
        if (!string.Equals(before.DeviceDesc, after.DeviceDesc, StringComparison.Ordinal))
            return true;
        // Missing collaborative info compares as BoardPosition.None, so null and None are treated
        // as equal.
        var bp = before.CollaborativeInfo?.BoardPosition ?? BoardPosition.None;
        var ap = after.CollaborativeInfo?.BoardPosition ?? BoardPosition.None;
        if (bp != ap)
            return true;
        // Only the fields compared here publish. A change in ProductName, Checksum or the
        // duplicate flag alone does not.
        if (before.WidthMm != after.WidthMm || before.HeightMm != after.HeightMm)
            return true;
        if (before.BleRssiDbm != after.BleRssiDbm
            || before.BleLinkAvgRttMs != after.BleLinkAvgRttMs
            || !string.Equals(before.BleLinkQualityLabel, after.BleLinkQualityLabel, StringComparison.Ordinal))
            return true;
        return false;
    }

    /// <summary>是否应发布设备信息变化（刷新前不完整、刷新后已验真时也发布）。</summary>
    private static bool ShouldPublishBleDeviceInfoChange(HidDeviceInfo? before, HidDeviceInfo? after, bool neededBeforeRefresh)
    {
        // Nothing to publish when the entry is gone.
        if (after is null)
            return false;
        var verifiedAfter = !IsTouchUartInfoIncomplete(after);
        // The step from incomplete to verified publishes even if no compared field differs.
        if (neededBeforeRefresh && verifiedAfter)
            return true;
        return BleTouchInfoMateriallyChanged(before, after);
    }

    /// <summary>刷新触控设备信息，有实质变化时发布到设备列表。</summary>
    private bool TryRefreshBleTouchDeviceInfo(BleXsGattClient client, out bool published, bool forceTouchUartRefresh = false)
    {
        // Returns false when the client is down or another refresh holds the guard. Otherwise it
        // returns true, and published tells whether listeners were notified.
        published = false;
        if (client?.IsConnected != true)
            return false;

        // Claims the shared guard; the finally block below always releases it.
        if (Interlocked.CompareExchange(ref _bleDeviceInfoRefreshInFlight, 1, 0) != 0)
            return false;
        try
        {
        HidDeviceInfo? before;
        lock (_bleLock)
        {
            _bleDevices.TryGetValue(_bleTouchDevicePath, out before);
        }
        // The need is judged on the entry as it was before this refresh.
        var needed = IsTouchUartInfoIncomplete(before);

        // When forceTouchUartRefresh is true, the device result replaces the cache outright
        // instead of being merged.
        RefreshBleTouchDeviceInfoSync(client, forceTouchUartRefresh);

        // The verified-path set is brought in line with the cache before anyone is notified, so
        // listeners see a consistent state.
        SyncBleVerifiedPathFromCache();
        HidDeviceInfo? after;
        lock (_bleLock)
        {
            _bleDevices.TryGetValue(_bleTouchDevicePath, out after);
        }

        // The refresh itself succeeded; only the publication is skipped.
        if (!ShouldPublishBleDeviceInfoChange(before, after, needed))
            return true;

        _ctx.InvalidateLayoutCache("BLE TryRefreshBleTouchDeviceInfo publish");
        _ctx.NotifyDeviceListChanged("BLE TryRefreshBleTouchDeviceInfo publish");
        published = true;
        return true;
        }
        finally
        {
            Interlocked.Exchange(ref _bleDeviceInfoRefreshInFlight, 0);
        }
    }

    /// <summary>排队到后台刷新触控信息（UI/keepalive 路径调用，不会在此处阻塞）。</summary>
    private bool TryScheduleBleTouchUartInfoRefresh()
    {
        // This is a cheap precheck. The real claim of the guard happens later in
        // TryRefreshBleTouchDeviceInfo, which returns false if another refresh won in between.
        if (!NeedsTouchUartInfoRefresh())
            return false;
        // Compare-exchange of 0 with 0 acts as an atomic read of the guard without changing it.
        if (Interlocked.CompareExchange(ref _bleDeviceInfoRefreshInFlight, 0, 0) != 0)
            return false;

        // Posted rather than run inline, so UI and keepalive callers never block on the device.
        _bleStaHost?.PostFireAndForget(
            RefreshBleTouchUartInfoIfStillNeededAsync,
            ex => CrashLogger.LogException("BLE: touch UART info refresh", ex));
        return true;
    }

    private async Task RefreshBleTouchUartInfoIfStillNeededAsync()
    {
        // Yielding makes the rest run as a continuation instead of inline within the post.
        await Task.Yield();
        if (_disposed || _ctx.IsDisposed)
            return;

        var client = _bleTouchClient;
        // Conditions are checked again because the session may have changed since the post.
        if (client?.IsConnected != true || !NeedsTouchUartInfoRefresh())
            return;

        // The refresh runs through the STA with a 10 s limit; the client captured above is passed
        // in.
        TryRunOnStaSync(() =>
        {
            TryRefreshBleTouchDeviceInfo(client, out _);
            return true;
        }, 10_000);
    }

    /// <summary>当前 BLE 会话是否因与已接 USB 为同一设备而被抑制。</summary>
    internal bool IsCurrentSessionUsbDuplicate
        => IsCurrentBleTouchSuppressedAsUsbDuplicate();

    private bool IsCurrentBleTouchSuppressedAsUsbDuplicate()
    {
        // The path is read once so the lookup and the check use the same key.
        var path = _bleTouchDevicePath;
        if (string.IsNullOrEmpty(path))
            return false;
        lock (_bleLock)
        {
            // Reads the flag stored in the cache entry, not the atomic mirror.
            return _bleDevices.TryGetValue(path, out var info)
                   && (info?.SuppressTouchAsUsbDuplicate ?? false);
        }
    }

    private void StartBleAdvertisementWatch(ulong bluetoothAddress, long generation)
    {
    }

    private void StopBleAdvertisementWatch()
    {
        // The field is cleared before the handler is unhooked and Stop is called, so concurrent
        // callers see no watcher at once.
        var watcher = _bleAdvWatcher;
        _bleAdvWatcher = null;
        if (watcher is null)
            return;
        // Unhooked before Stop, so no further hits reach the handler.
        watcher.Received -= OnBleAdvertisementReceived;
        try
        {
            // Exceptions from Stop are swallowed; by this point the watcher has already been
            // released.
            watcher.Stop();
        }
        catch
        {
        }
    }

    private void OnBleAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
    {
        // Advertisements from other addresses are ignored.
        if (args.BluetoothAddress != _bleAdvWatchAddress)
            return;
        // A watch belonging to an older generation must not reconnect.
        if (_disposed || _bleAdvWatchGeneration != Interlocked.Read(ref _bleTouchReconnectGeneration))
            return;
        // Already reconnected some other way, so the watch is no longer needed.
        if (_bleTouchClient?.IsConnected == true)
        {
            StopBleAdvertisementWatch();
            return;
        }
        // Debounce: if a hit at tick 10000 was accepted, a hit at 11500 is dropped (a gap of 1500
        // ms, under 2000), while one at 12100 is accepted.
        var now = Environment.TickCount64;
        var lastHit = Interlocked.Read(ref _bleAdvLastHitTick);
        if (now - lastHit < 2000)
            return;
        Interlocked.Exchange(ref _bleAdvLastHitTick, now);
        // Arming lets the coming schedule pass the IsAwaitingReconnect gate and use the reconnect
        // timeout.
        ArmAdvReconnect("AdvWatch HIT");
        var readyDelayMs = 2000;
        _bleStaHost?.PostFireAndForget(async () =>
        {
            // Waits 2000 ms on the STA, then checks disposal, connection and generation again,
            // because any of them may have changed during the delay.
            await Task.Delay(readyDelayMs).ConfigureAwait(true);
            if (_disposed || _bleTouchClient?.IsConnected == true)
                return;
            if (_bleAdvWatchGeneration != Interlocked.Read(ref _bleTouchReconnectGeneration))
                return;
            ScheduleBleTouchReconnect();
        });
    }

    /// <summary>安排一次重连。unpair/disconnect 及所有需要「抢着连一下」的入口委托给它。</summary>
    private void ScheduleBleTouchReconnect()
    {
        // No reconnect after disposal or without a host.
        if (_disposed || _ctx.IsDisposed || _bleStaHost is null)
            return;
        if (_bleTouchClient?.IsConnected == true)
            return;
        // While a watch is alive, only an armed, advertisement-triggered schedule may proceed.
        if (IsAwaitingReconnect && Interlocked.CompareExchange(ref _bleAdvReconnectArmed, 0, 0) == 0)
            return;
        // Claims the in-flight slot; EnsureBleTouchSessionAsync releases it in its finally block.
        if (Interlocked.CompareExchange(ref _bleTouchConnectInFlight, 1, 0) != 0)
            return;
        // The generation is captured after the slot is claimed, so the attempt is tied to the
        // state current at scheduling time.
        var scheduleGeneration = Interlocked.Read(ref _bleTouchReconnectGeneration);
        var armed = Interlocked.CompareExchange(ref _bleAdvReconnectArmed, 0, 0) != 0;
        // An armed attempt uses TouchReconnectConnectTimeoutMs; any other attempt uses 8000 ms.
        Interlocked.Exchange(ref _bleEnsureConnectTimeoutMs,
            armed ? BleXsGattConstants.TouchReconnectConnectTimeoutMs : 8000);
        // Disarmed right after reading, so the arming covers exactly one attempt.
        Interlocked.Exchange(ref _bleAdvReconnectArmed, 0);
        _bleStaHost.PostFireAndForget(
            () => EnsureBleTouchSessionAsync(scheduleGeneration),
            ex => CrashLogger.LogException("BLE: reconnect", ex));
    }

    /// <summary>清除发现缓存；已连接时强制刷新触控信息并发布。</summary>
    public void RefreshDeviceListCache()
    {
        // Without a host this does nothing at all, not even clearing the cache.
        if (_bleStaHost is null) return;
        ClearAdvReconnectArmed("RefreshDeviceListCache");
        BleXsGattDeviceScanner.ClearDiscoveryCache();

        if (_bleTouchClient?.IsConnected == true)
        {
            // Clearing the ready flag lets the forced refresh rebuild the entry from the device
            // rather than being skipped.
            Volatile.Write(ref _bleTouchUartSessionReady, false);
            TryRunOnStaSync(() =>
            {
                // The field is read inside the lambda, and TryRefreshBleTouchDeviceInfo returns
                // false if it has become null. forceTouchUartRefresh makes the device result
                // replace the cache.
                TryRefreshBleTouchDeviceInfo(_bleTouchClient, out var published, forceTouchUartRefresh: true);
                // If nothing was published, for example because the guard was busy or nothing
                // changed, listeners are still notified, so an explicit refresh always reaches the
                // UI.
                if (!published)
                {
                    SyncBleVerifiedPathFromCache();
                    _ctx.InvalidateLayoutCache("BLE RefreshDeviceListCache force-publish");
                    _ctx.NotifyDeviceListChanged("BLE RefreshDeviceListCache force-publish");
                }
                return true;
            }, 10_000);
        }

    }

    public IReadOnlyList<HidDeviceInfo> GetCachedDeviceList()
        => Array.Empty<HidDeviceInfo>();

    /// <summary>广告 watcher 存活期间视为等待重连。</summary>
    internal bool IsAwaitingReconnect
        => _bleAdvWatcher is not null;

    /// <summary>当前 BLE 会话标识（路径 + index）；未连接时为 <c>null</c>。</summary>
    internal (string Path, int Index)? GetTouchSessionIdentity()
    {
        // Both conditions are required: a live client and an allocated index.
        if (_bleTouchClient?.IsConnected != true || _bleTouchDeviceIndex < 0)
            return null;
        return (_bleTouchDevicePath, _bleTouchDeviceIndex);
    }

    /// <summary>FD 应用命令：经目标机 GATT Control 通道发出并等待响应（仅已连接时）。</summary>
    internal byte[]? SendFdCommand(byte[] command, int timeoutMs = 3000)
    {
        // Snapshot, so a concurrent teardown cannot null the client between the check and the
        // send; returns null when not connected, otherwise whatever SendCommand returns.
        var client = _bleTouchClient;
        if (client?.IsConnected != true)
            return null;
        return client.SendCommand(command, timeoutMs);
    }

    public string? GetDevicePathByIndex(int deviceIndex)
    {
        // Only the current connected session maps to a path.
        if (_bleTouchDeviceIndex == deviceIndex && _bleTouchClient?.IsConnected == true)
            return _bleTouchDevicePath;
        return null;
    }

    public bool TryGetDeviceIndexByPath(string path, out int deviceIndex)
    {
        // deviceIndex is 0 on every false return. Paths compare case-insensitively, matching the
        // _bleDevices comparer.
        deviceIndex = 0;
        if (string.IsNullOrEmpty(path))
            return false;
        if (_bleTouchDeviceIndex >= 0 && _bleTouchClient?.IsConnected == true
            && string.Equals(path, _bleTouchDevicePath, StringComparison.OrdinalIgnoreCase))
        {
            deviceIndex = _bleTouchDeviceIndex;
            return true;
        }
        return false;
    }

    public bool TrySetBoardPosition(string path, BoardPosition position, int timeoutMs = 3000)
    {
        // Only the current session's path is accepted.
        if (_bleTouchClient is null || !_bleTouchClient.IsConnected || string.IsNullOrEmpty(path)
            || !string.Equals(path, _bleTouchDevicePath, StringComparison.OrdinalIgnoreCase))
            return false;
        // The STA wait is given 2000 ms more than the device timeout, for example 5000 ms for
        // 3000, so the device call can finish first. An STA failure returns false.
        if (!TryRunOnStaSync(() => _bleTouchClient.SetBoardPosition(position, timeoutMs), timeoutMs + 2000, out var ok))
            return false;
        // The cache is updated only after the device confirms.
        if (ok)
            ApplyBleCollaborativeBoardPosition(position);
        return ok;
    }

    private void ApplyBleCollaborativeBoardPosition(BoardPosition position)
    {
        // The entry is rebuilt rather than modified, then stored back under the same key; a
        // missing entry means there is nothing to update.
        lock (_bleLock)
        {
            if (!_bleDevices.TryGetValue(_bleTouchDevicePath, out var info))
                return;
            var prevCollab = info.CollaborativeInfo;
            info = new HidDeviceInfo
            {
                DevicePath = info.DevicePath,
                ProductName = info.ProductName,
                VendorId = 0,
                ProductId = 0,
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
                CollaborativeInfo = new WbCollaborativeInfo
                {
                    SupportsInteractive = position != BoardPosition.None || (prevCollab?.SupportsInteractive ?? true),
                    BoardPosition = position,
                    SupportsWireless = prevCollab?.SupportsWireless ?? true,
                    WirelessKind = prevCollab?.WirelessKind ?? XsWirelessKind.None,
                },
            };
            _bleDevices[_bleTouchDevicePath] = info;
        }
        // Checks the duplicate flag again with notification on, then invalidates layouts; the
        // device list is notified only if the flag flips.
        RecomputeUsbDuplicateSuppressFlag(true);
        _ctx.InvalidateLayoutCache("BLE ApplyBoardPosition cache");
    }

    public List<DeviceLayoutInfo> QueryConnectedLayouts(int connectedUsbCount)
        => new();

    public void Dispose()
    {
        // Idempotent; setting the flag first makes posted async work bail out.
        if (_disposed)
            return;
        _disposed = true;
        // The pairing scan is stopped while the STA host is still alive, so StopPairingScan can
        // still use it.
        EndPairingUi();
        try
        {
            // Errors while disposing the pairing session are swallowed so shutdown can continue.
            _pairingSession?.Dispose();
        }
        catch
        {
        }
        _pairingSession = null;
        StopBleAdvertisementWatch();
        var sta = _bleStaHost;
        if (sta is not null)
        {
            // Teardown first tries the STA with a 3000 ms limit and otherwise runs on the calling
            // thread, always before the host itself is disposed.
            if (!TryRunOnStaSync(() => TearDownBleTouchClientOnSta(), 3000))
                TearDownBleTouchClient();
            sta.Dispose();
            _bleStaHost = null;
        }
        else
        {
            TearDownBleTouchClient();
        }

        lock (_bleLock)
        {
            // The cache is emptied and the index and path reset, so lookups after Dispose find no
            // session.
            _bleDevices.Clear();
        }

        _bleTouchDeviceIndex = -1;
        _bleTouchDevicePath = string.Empty;
    }

    /// <summary>建立（或重建）BLE 触控会话：先试缓存目标，失败再快速发现；仍失败则丢弃会话并等待重试。</summary>
    private async Task EnsureBleTouchSessionAsync(long scheduleGeneration)
    {
        try
        {
            if (_disposed || _ctx.IsDisposed)
                return;
            // Already overtaken by a switch, disconnect or link loss.
            if (IsStaleReconnect(scheduleGeneration))
                return;
            if (_bleTouchClient?.IsConnected == true)
                return;
            // A dead client, or a path left without a client, is torn down first, so its cache
            // entry and verified path are removed before the new attempt.
            if (_bleTouchClient is not null && !_bleTouchClient.IsConnected)
                TearDownBleTouchClient();
            else if (_bleTouchClient is null && !string.IsNullOrEmpty(_bleTouchDevicePath))
                TearDownBleTouchClient();

            // The target comes from the scanner's cached address first, then from the address
            // recorded on disconnect or discovery.
            var address = BleXsGattDeviceScanner.CachedBluetoothAddress;
            if (address == 0)
                address = Volatile.Read(ref _bleAdvWatchTargetAddress);
            var cacheMode = BluetoothCacheMode.Cached;
            // With a known address, Uncached is used while the OS link still reports connected;
            // otherwise Cached.
            if (address != 0)
                (cacheMode, _) = await ResolveConnectCacheModeAsync(address).ConfigureAwait(true);

            var timeoutMs = Volatile.Read(ref _bleEnsureConnectTimeoutMs);
            // The first try reconnects the cached target using the timeout chosen when the attempt
            // was scheduled.
            var client = await BleXsGattDeviceScanner.TryConnectCachedTouchSessionAsync(cacheMode, default, timeoutMs)
                .ConfigureAwait(false);
            // Every await is followed by a generation check; a client created for a stale attempt
            // is disposed.
            if (IsStaleReconnect(scheduleGeneration))
            {
                client?.Dispose();
                return;
            }

            if (client is null)
            {
                // A stale cached target is dropped before discovery, so later attempts do not
                // retry it.
                if (BleXsGattDeviceScanner.HasCachedTouchTarget)
                    BleXsGattDeviceScanner.ClearDiscoveryCache();
                var entries = await BleXsGattDeviceScanner.QuickDiscoverEntriesAsync(default).ConfigureAwait(false);
                if (entries.Count > 0)
                {
                    // Only the first discovered entry is tried. An enriched address is recorded as
                    // the retry target, and the cache mode is resolved again for it.
                    var entry = BleXsGattDeviceScanner.EnrichEntryAddress(entries[0]);
                    if (entry.BluetoothAddress != 0)
                    {
                        Volatile.Write(ref _bleAdvWatchTargetAddress, entry.BluetoothAddress);
                        address = entry.BluetoothAddress;
                        (cacheMode, _) = await ResolveConnectCacheModeAsync(address).ConfigureAwait(true);
                    }
                    timeoutMs = Volatile.Read(ref _bleEnsureConnectTimeoutMs);
                    // Connects by address when one is known, otherwise by the DeviceId.
                    if (entry.BluetoothAddress != 0)
                        client = await BleXsGattClient.ConnectByAddressAsync(entry.BluetoothAddress, cacheMode, default, timeoutMs)
                            .ConfigureAwait(false);
                    else
                        client = await BleXsGattClient.ConnectAsync(entry.DeviceId, cacheMode, default, timeoutMs, 0)
                            .ConfigureAwait(false);
                }

                if (client is null)
                {
                    // Retry address priority: this attempt's address, then the recorded target,
                    // then the scanner cache. With none known, the method returns and the finally
                    // block frees the slot.
                    var retryAddress = address;
                    if (retryAddress == 0)
                        retryAddress = Volatile.Read(ref _bleAdvWatchTargetAddress);
                    if (retryAddress == 0)
                        retryAddress = BleXsGattDeviceScanner.CachedBluetoothAddress;
                    if (retryAddress != 0)
                        await DiscardSessionAndRetryAsync(retryAddress, "connect-fail").ConfigureAwait(true);
                    return;
                }
            }

            // A client object that came back unconnected is treated as a failed connect; its
            // address is read before Dispose.
            if (!client.IsConnected)
            {
                var failedAddress = client.BluetoothAddress;
                if (failedAddress == 0)
                    failedAddress = Volatile.Read(ref _bleAdvWatchTargetAddress);
                client.Dispose();
                if (failedAddress != 0)
                    await DiscardSessionAndRetryAsync(failedAddress, "connect-fail").ConfigureAwait(true);
                return;
            }

            // Checked once more, because the awaits above may have let a newer generation start.
            if (IsStaleReconnect(scheduleGeneration))
            {
                client.Dispose();
                return;
            }

            // Installs the session. The event closures capture this client, so BleTouchInputIndex
            // rejects frames from any replaced client by reference.
            _bleTouchClient = client;
            _bleTouchDevicePath = "BLE:" + client.DeviceId;
            client.Disconnected += OnBleGattTouchDisconnected;
            client.TouchFrameReceived += frame => OnBleTouchFrame(client, frame);
            client.ShortcutKeyReceived += key => OnBleShortcutKey(client, key);
            // The index is allocated only once and kept across reconnects.
            if (_bleTouchDeviceIndex < 0)
                _bleTouchDeviceIndex = _ctx.AllocateDeviceIndex();
            var connectedEntry = new BleXsGattDeviceEntry(client.DeviceId, client.DeviceName, client.BluetoothAddress);
            // The connected board is remembered as the cached target for the next reconnect.
            BleXsGattDeviceScanner.RememberDiscoveryCache(connectedEntry, client);
            ClearAdvReconnectArmed("connected");
            StopBleAdvertisementWatch();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("BLE: EnsureBleTouchSessionAsync", ex);
        }
        finally
        {
            // The slot is always released, including on stale, failed and exception paths, so a
            // later schedule can run.
            Interlocked.Exchange(ref _bleTouchConnectInFlight, 0);
        }
    }

    private void RefreshBleTouchDeviceInfoSync(BleXsGattClient client, bool forceTouchUartRefresh = false)
    {
        // Device read with a 2000 ms limit; a forced refresh stores it without merging in old
        // values.
        var refreshed = client.RefreshDeviceInfo(2000);
        ApplyBleTouchDeviceInfoCache(client, refreshed, !forceTouchUartRefresh);
    }

    /// <summary>只做命令探针验真（不重读完整设备信息），成功后写回缓存并按需发布。</summary>
    private bool TryRefreshBleTouchHardwareVerifyOnly(BleXsGattClient client, out bool published)
    {
        // Returns false when the client is down, the guard is busy or the probe fails; true once
        // verified.
        published = false;
        if (client?.IsConnected != true)
            return false;
        if (Interlocked.CompareExchange(ref _bleDeviceInfoRefreshInFlight, 1, 0) != 0)
            return false;
        try
        {
            HidDeviceInfo? before;
            lock (_bleLock)
            {
                _bleDevices.TryGetValue(_bleTouchDevicePath, out before);
            }
            var needed = IsTouchUartInfoIncomplete(before);

            // Settle time is 500 ms, or 900 ms when the last characteristics read took 650 ms or
            // more. The first sleep is at most 200 ms; a non-duplicate then sleeps the rest, 300
            // or 700 ms.
            var settleMs = 500;
            if (client.LastGetCharacteristicsMs >= 650)
                settleMs += 400;
            var firstSleepMs = Math.Min(settleMs, 200);
            if (firstSleepMs > 0)
                Thread.Sleep(firstSleepMs);
            // The duplicate check may query the board and write the cache, and it happens between
            // the two sleeps.
            var notUsbDuplicate = !IsBleSameDeviceAsConnectedUsb(client, before);
            if (notUsbDuplicate)
            {
                var restMs = settleMs - firstSleepMs;
                if (restMs > 0)
                    Thread.Sleep(restMs);
            }

            // The probe is told whether the board is not a USB duplicate. Only the description and
            // link metrics from its result are used.
            var (ok, deviceDesc, _, _, rssiDbm, avgRttMs, qualityLabel) =
                client.VerifySessionWithCommandProbe(10, 2000, notUsbDuplicate);
            if (!ok)
            {
                // On failure, the verified-path set is realigned with the cache entry as it
                // stands.
                SyncBleVerifiedPathFromCache();
                return false;
            }

            HidDeviceInfo? cached;
            lock (_bleLock)
            {
                _bleDevices.TryGetValue(_bleTouchDevicePath, out cached);
            }
            // Built from the probe and marked verified; the description and link metrics fall back
            // to cached values, while size, checksums and collaborative info come only from the
            // cache.
            var verified = new HidDeviceInfo
            {
                DevicePath = _bleTouchDevicePath,
                ProductName = string.IsNullOrWhiteSpace(client.DeviceName) ? "Jaltavel" : client.DeviceName,
                VendorId = 0,
                ProductId = 0,
                IsConnected = true,
                DeviceDesc = deviceDesc ?? cached?.DeviceDesc,
                HardwareVerified = true,
                WidthMm = cached?.WidthMm ?? 0,
                HeightMm = cached?.HeightMm ?? 0,
                Checksum = cached?.Checksum ?? 0,
                FirmwareChecksum = cached?.FirmwareChecksum ?? 0,
                BleRssiDbm = rssiDbm ?? cached?.BleRssiDbm,
                BleLinkAvgRttMs = avgRttMs ?? cached?.BleLinkAvgRttMs,
                BleLinkQualityLabel = qualityLabel ?? cached?.BleLinkQualityLabel,
                CollaborativeInfo = cached?.CollaborativeInfo,
            };
            // Merged in preserving mode, so empty fields keep their cached values.
            ApplyBleTouchDeviceInfoCache(client, verified, true);
            SyncBleVerifiedPathFromCache();

            HidDeviceInfo? after;
            lock (_bleLock)
            {
                _bleDevices.TryGetValue(_bleTouchDevicePath, out after);
            }
            if (ShouldPublishBleDeviceInfoChange(before, after, needed))
            {
                _ctx.InvalidateLayoutCache("BLE probe verify publish");
                _ctx.NotifyDeviceListChanged("BLE probe verify publish");
            }
            return ok;
        }
        finally
        {
            Interlocked.Exchange(ref _bleDeviceInfoRefreshInFlight, 0);
        }
    }

    /// <summary>BLE 目标是否与已接 USB 触控为同一块板（按校验和判断；必要时现读协同信息并写回缓存）。</summary>
    private bool IsBleSameDeviceAsConnectedUsb(BleXsGattClient client, HidDeviceInfo? cached)
    {
        // With no USB touch device present, the board cannot be a duplicate, and the device is not
        // queried.
        if (!_ctx.HasAnyUsbTouchDevice())
            return false;
        var cachedChecksum = cached?.Checksum ?? 0;
        // A known non-zero cached checksum that a USB device is projecting settles the question
        // without a device query.
        if (cachedChecksum != 0 && _ctx.HasUsbProjectingSameChecksum(cachedChecksum))
            return true;
        try
        {
            // Otherwise collaborative info is read from the board (2000 ms limit); a null result
            // means not a duplicate.
            var collab = client.QueryCollaborativeInfo(out var checksum, out var widthMm, out var heightMm, out var firmwareChecksum, 2000);
            if (collab is null)
                return false;
            HidDeviceInfo? current;
            lock (_bleLock)
            {
                _bleDevices.TryGetValue(_bleTouchDevicePath, out current);
            }
            // Positive sizes and non-zero checksums from the board win; otherwise the current
            // cached values stay.
            var refreshed = new HidDeviceInfo
            {
                DevicePath = _bleTouchDevicePath,
                ProductName = current?.ProductName
                    ?? (string.IsNullOrWhiteSpace(client.DeviceName) ? "Jaltavel" : client.DeviceName),
                VendorId = 0,
                ProductId = 0,
                IsConnected = true,
                DeviceDesc = current?.DeviceDesc,
                HardwareVerified = current?.HardwareVerified,
                WidthMm = widthMm > 0 ? widthMm : current?.WidthMm ?? 0,
                HeightMm = heightMm > 0 ? heightMm : current?.HeightMm ?? 0,
                Checksum = checksum != 0 ? checksum : current?.Checksum ?? 0,
                FirmwareChecksum = firmwareChecksum != 0 ? firmwareChecksum : current?.FirmwareChecksum ?? 0,
                BleRssiDbm = current?.BleRssiDbm,
                BleLinkAvgRttMs = current?.BleLinkAvgRttMs,
                BleLinkQualityLabel = current?.BleLinkQualityLabel,
                CollaborativeInfo = collab,
            };
            ApplyBleTouchDeviceInfoCache(client, refreshed, true);
            // The decision uses the freshly read checksum only, so 0 never counts as a match.
            return checksum != 0 && _ctx.HasUsbProjectingSameChecksum(checksum);
        }
        catch (Exception ex)
        {
            // Any query failure is logged and treated as not a duplicate.
            CrashLogger.LogException("BLE: IsBleSameDeviceAsConnectedUsb", ex);
            return false;
        }
    }

    private void ScheduleDeferredBleTouchLayoutRefresh(BleXsGattClient client)
    {
        // Posts the layout read to the STA and logs failures instead of throwing.
        _bleStaHost?.PostFireAndForget(
            () => RefreshBleTouchLayoutDeferredAsync(client),
            ex => CrashLogger.LogException("BLE: deferred layout refresh", ex));
    }

    /// <summary>稍后补读协同布局（尺寸、校验和、板位），有实质变化时发布。</summary>
    private async Task RefreshBleTouchLayoutDeferredAsync(BleXsGattClient client)
    {
        // Waits 450 ms, then checks disposal and the client identity, so a replaced or dropped
        // client is left alone.
        await Task.Delay(450).ConfigureAwait(false);
        if (_disposed || _ctx.IsDisposed)
            return;
        if (!ReferenceEquals(client, _bleTouchClient) || !client.IsConnected)
            return;
        // Skipped without retry if another refresh holds the guard.
        if (Interlocked.CompareExchange(ref _bleDeviceInfoRefreshInFlight, 1, 0) != 0)
            return;
        try
        {
            HidDeviceInfo? before;
            lock (_bleLock)
            {
                _bleDevices.TryGetValue(_bleTouchDevicePath, out before);
            }

            // The layout read has a 2000 ms limit; null or zero parts keep the cached values in
            // the merge below.
            var (collab, checksum, firmwareChecksum, widthMm, heightMm) = client.RefreshCollaborativeLayout(2000);

            HidDeviceInfo? cached;
            lock (_bleLock)
            {
                _bleDevices.TryGetValue(_bleTouchDevicePath, out cached);
            }
            var refreshed = new HidDeviceInfo
            {
                DevicePath = _bleTouchDevicePath,
                ProductName = cached?.ProductName ?? client.DeviceName,
                VendorId = 0,
                ProductId = 0,
                IsConnected = true,
                DeviceDesc = cached?.DeviceDesc,
                HardwareVerified = cached?.HardwareVerified,
                WidthMm = widthMm > 0 ? widthMm : cached?.WidthMm ?? 0,
                HeightMm = heightMm > 0 ? heightMm : cached?.HeightMm ?? 0,
                Checksum = checksum != 0 ? checksum : cached?.Checksum ?? 0,
                FirmwareChecksum = firmwareChecksum != 0 ? firmwareChecksum : cached?.FirmwareChecksum ?? 0,
                BleRssiDbm = cached?.BleRssiDbm,
                BleLinkAvgRttMs = cached?.BleLinkAvgRttMs,
                BleLinkQualityLabel = cached?.BleLinkQualityLabel,
                CollaborativeInfo = collab ?? cached?.CollaborativeInfo,
            };
            ApplyBleTouchDeviceInfoCache(client, refreshed, true);
            SyncBleVerifiedPathFromCache();

            HidDeviceInfo? after;
            lock (_bleLock)
            {
                _bleDevices.TryGetValue(_bleTouchDevicePath, out after);
            }
            // Publishes on a material change only; unlike the other refreshes, there is no special
            // case for the step from incomplete to verified.
            if (BleTouchInfoMateriallyChanged(before, after))
            {
                _ctx.InvalidateLayoutCache("BLE deferred layout publish");
                _ctx.NotifyDeviceListChanged("BLE deferred layout publish");
            }
        }
        finally
        {
            Interlocked.Exchange(ref _bleDeviceInfoRefreshInFlight, 0);
        }
    }

    /// <summary>
    /// 写回 BLE 触控缓存项。<paramref name="preserveStaleOnUartMiss"/> 为 true 时，设备侧为空的字段保留旧值、
    /// 已验真状态不回退；为 false 时以本次结果为准（描述为空即视为未验真）。
    /// </summary>
    private void ApplyBleTouchDeviceInfoCache(BleXsGattClient client, HidDeviceInfo refreshed, bool preserveStaleOnUartMiss = true)
    {
        // Example in preserving mode: cached ("A", verified, width 300) merged with refreshed ("",
        // unverified, width 0) stays ("A", verified, 300). In replacing mode the result is ("",
        // unverified, 0).
        lock (_bleLock)
        {
            _bleDevices.TryGetValue(_bleTouchDevicePath, out var cached);
            string? deviceDesc;
            bool? verified;
            WbCollaborativeInfo? collab;
            int widthMm;
            int heightMm;
            ushort checksum;
            ushort firmwareChecksum;
            if (preserveStaleOnUartMiss)
            {
                deviceDesc = refreshed.DeviceDesc;
                if (string.IsNullOrEmpty(deviceDesc))
                    deviceDesc = cached?.DeviceDesc;
                verified = refreshed.HardwareVerified;
                if (verified != true && cached?.HardwareVerified == true)
                    verified = true;
                collab = refreshed.CollaborativeInfo ?? cached?.CollaborativeInfo;
                widthMm = refreshed.WidthMm > 0 ? refreshed.WidthMm : cached?.WidthMm ?? 0;
                heightMm = refreshed.HeightMm > 0 ? refreshed.HeightMm : cached?.HeightMm ?? 0;
                checksum = refreshed.Checksum != 0 ? refreshed.Checksum : cached?.Checksum ?? 0;
                firmwareChecksum = refreshed.FirmwareChecksum != 0 ? refreshed.FirmwareChecksum : cached?.FirmwareChecksum ?? 0;
            }
            else
            {
                deviceDesc = refreshed.DeviceDesc;
                verified = refreshed.HardwareVerified;
                // In replacing mode an empty description forces verified to false, even if the
                // refresh claimed otherwise.
                if (string.IsNullOrEmpty(deviceDesc))
                    verified = false;
                collab = refreshed.CollaborativeInfo;
                widthMm = refreshed.WidthMm;
                heightMm = refreshed.HeightMm;
                checksum = refreshed.Checksum;
                firmwareChecksum = refreshed.FirmwareChecksum;
            }

            // The new entry leaves the duplicate flag unset and takes its name from the client. In
            // both modes, link metrics that are null fall back to the cached values.
            _bleDevices[_bleTouchDevicePath] = new HidDeviceInfo
            {
                DevicePath = _bleTouchDevicePath,
                ProductName = string.IsNullOrWhiteSpace(client.DeviceName) ? "Jaltavel" : client.DeviceName,
                VendorId = 0,
                ProductId = 0,
                IsConnected = true,
                WidthMm = widthMm,
                HeightMm = heightMm,
                Checksum = checksum,
                FirmwareChecksum = firmwareChecksum,
                BleRssiDbm = refreshed.BleRssiDbm ?? cached?.BleRssiDbm,
                BleLinkAvgRttMs = refreshed.BleLinkAvgRttMs ?? cached?.BleLinkAvgRttMs,
                BleLinkQualityLabel = refreshed.BleLinkQualityLabel ?? cached?.BleLinkQualityLabel,
                DeviceDesc = deviceDesc,
                HardwareVerified = verified,
                CollaborativeInfo = collab,
            };
            // Only ever sets the ready flag here; clearing it is left to teardown and
            // RefreshDeviceListCache.
            if (verified == true && !string.IsNullOrEmpty(deviceDesc))
                Volatile.Write(ref _bleTouchUartSessionReady, true);
        }
        // Runs after the lock is released; it puts the duplicate flag back into the rebuilt entry
        // without notifying.
        RecomputeUsbDuplicateSuppressFlag(false);
    }

    private void SyncBleVerifiedPathFromCache()
    {
        HidDeviceInfo? info;
        lock (_bleLock)
        {
            _bleDevices.TryGetValue(_bleTouchDevicePath, out info);
        }
        // Adds the path when the cached entry is verified; a missing or unverified entry removes
        // it.
        if (info?.HardwareVerified == true)
        {
            _ctx.AddVerifiedPath(_bleTouchDevicePath);
            return;
        }
        _ctx.RemoveVerifiedPath(_bleTouchDevicePath);
    }

    internal void RefreshUsbDuplicateSuppressFlag(bool notifyIfChanged = true)
    {
        RecomputeUsbDuplicateSuppressFlag(notifyIfChanged);
    }

    /// <summary>按校验和重新判断 BLE 会话是否与 USB 重复，标志翻转时按需发布。</summary>
    private void RecomputeUsbDuplicateSuppressFlag(bool notifyIfChanged)
    {
        // With no live session the flag is cleared, and listeners are notified only if it had been
        // set and notification was requested.
        if (string.IsNullOrEmpty(_bleTouchDevicePath) || _bleTouchClient?.IsConnected != true)
        {
            var prevSuppress = Interlocked.Exchange(ref _suppressTouchAsUsbDuplicate, 0);
            var notifyOffline = prevSuppress != 0 && notifyIfChanged;
            HidRefreshTrace.Log($"UsbDup: BLE offline/absent prevSuppress={prevSuppress != 0} notifyIfChanged={notifyIfChanged} → notify={notifyOffline}");
            if (notifyOffline)
            {
                _ctx.InvalidateLayoutCache("BLE UsbDup offline clear");
                _ctx.NotifyDeviceListChanged("BLE UsbDup offline clear");
            }
            return;
        }

        HidDeviceInfo? info;
        lock (_bleLock)
        {
            _bleDevices.TryGetValue(_bleTouchDevicePath, out info);
        }
        // A zero checksum never counts as a duplicate. For example, 0x1A2B projected by a USB
        // device gives isDup true; if wasDup was false, the flag flips.
        var checksum = info?.Checksum ?? 0;
        var isDup = checksum != 0 && _ctx.HasUsbProjectingSameChecksum(checksum);
        var wasDup = Interlocked.Exchange(ref _suppressTouchAsUsbDuplicate, isDup ? 1 : 0) != 0;
        var notify = notifyIfChanged && wasDup != isDup;
        HidRefreshTrace.Log($"UsbDup: csum=0x{checksum:X4} dup={isDup} wasDup={wasDup} notifyIfChanged={notifyIfChanged} → notify={notify}");
        // The cache entry is rewritten only when its stored flag differs. It is re-read under a
        // second lock because the entry may have been replaced after the first read.
        if (info is not null && info.SuppressTouchAsUsbDuplicate != isDup)
        {
            lock (_bleLock)
            {
                if (_bleDevices.TryGetValue(_bleTouchDevicePath, out var current))
                {
                    _bleDevices[_bleTouchDevicePath] = new HidDeviceInfo
                    {
                        DevicePath = current.DevicePath,
                        ProductName = current.ProductName,
                        VendorId = 0,
                        ProductId = 0,
                        VersionNumber = current.VersionNumber,
                        IsConnected = current.IsConnected,
                        WidthMm = current.WidthMm,
                        HeightMm = current.HeightMm,
                        Checksum = current.Checksum,
                        FirmwareChecksum = current.FirmwareChecksum,
                        BleRssiDbm = current.BleRssiDbm,
                        BleLinkAvgRttMs = current.BleLinkAvgRttMs,
                        BleLinkQualityLabel = current.BleLinkQualityLabel,
                        SuppressTouchAsUsbDuplicate = isDup,
                        DeviceDesc = current.DeviceDesc,
                        HardwareVerified = current.HardwareVerified,
                        CollaborativeInfo = current.CollaborativeInfo,
                    };
                }
            }
        }
        // Publishes only when the atomic flag actually changed and the caller asked for it.
        if (notify)
        {
            _ctx.InvalidateLayoutCache("BLE UsbDup flag flipped");
            _ctx.NotifyDeviceListChanged("BLE UsbDup flag flipped");
        }
    }

    /// <summary>
    /// Hands a frame of the current session on like a USB board's: only from a verified path, not
    /// while suppressed as a USB duplicate, with contact ids offset by the device index.
    /// </summary>
    private void OnBleTouchFrame(BleXsGattClient client, HidTouchFrame frame)
    {
        // With ContactIdStride 16 and index 2, contact ids are offset by 32, keeping them apart
        // from other boards' ids.
        if (BleTouchInputIndex(client) is int idx)
            _ctx.PublishFrameReceived(idx, TouchFrameRemap.RemapContactIds(frame, idx * _ctx.ContactIdStride));
    }

    private void OnBleShortcutKey(BleXsGattClient client, byte key)
    {
        // Shortcut keys pass the same gate as touch frames.
        if (BleTouchInputIndex(client) is int idx)
            _ctx.PublishShortcutKeyReceived(idx, key);
    }

    private int? BleTouchInputIndex(BleXsGattClient client)
    {
        // Read once, so the check and the returned value agree.
        int idx = _bleTouchDeviceIndex;
        // Null when the frame comes from a replaced client, when no index is allocated, when the
        // path is not verified, or while the session is suppressed as a USB duplicate.
        if (!ReferenceEquals(client, _bleTouchClient) || idx < 0
            || !_ctx.IsVerifiedPath(_bleTouchDevicePath)
            || Volatile.Read(ref _suppressTouchAsUsbDuplicate) != 0)
            return null;
        return idx;
    }

    private void OnBleGattTouchDisconnected()
    {
        // Disconnects raised during a discard are that discard's own doing and are ignored.
        if (Interlocked.CompareExchange(ref _bleDiscardSessionActive, 0, 0) != 0)
            return;
        // The handling is posted to the STA rather than run on the event's thread.
        _bleStaHost?.PostFireAndForget(
            HandleBleTouchLinkLostAsync,
            ex => CrashLogger.LogException("BLE: disconnect reconnect", ex));
    }

    private Task HandleBleTouchLinkLostAsync()
    {
        // Checked again, since a discard may have started after the post.
        if (Interlocked.CompareExchange(ref _bleDiscardSessionActive, 0, 0) != 0)
            return Task.CompletedTask;
        // The address is captured before teardown nulls the client.
        var address = _bleTouchClient?.BluetoothAddress ?? 0;
        // The new generation makes queued connects stale and becomes the generation the watch will
        // accept.
        var generation = Interlocked.Increment(ref _bleTouchReconnectGeneration);
        ClearAdvReconnectArmed("disconnect");
        // The index is not reset here, so a reconnect keeps the same device index.
        TearDownBleTouchClient();
        _ctx.InvalidateLayoutCache("BLE link lost TearDown");
        _ctx.NotifyDeviceListChanged("BLE link lost TearDown");
        // Frees the in-flight slot so the watch-triggered schedule is not blocked.
        Interlocked.Exchange(ref _bleTouchConnectInFlight, 0);
        StartBleAdvertisementWatch(address, generation);
        return Task.CompletedTask;
    }

    /// <summary>系统链路仍连着时用 Uncached 连接，否则用 Cached。</summary>
    private static async Task<(BluetoothCacheMode Mode, bool OsLinkConnected)> ResolveConnectCacheModeAsync(ulong bluetoothAddress)
    {
        // Address 0 cannot be checked and defaults to Cached.
        if (bluetoothAddress == 0)
            return (BluetoothCacheMode.Cached, false);
        if (!await BleXsGattClient.IsOsLinkConnectedAsync(bluetoothAddress).ConfigureAwait(false))
            return (BluetoothCacheMode.Cached, false);
        return (BluetoothCacheMode.Uncached, true);
    }

    /// <summary>丢弃当前会话：必要时请求协议栈断开、释放链路，记下目标地址并重新进入等待重连。</summary>
    private async Task DiscardSessionAndRetryAsync(ulong bluetoothAddress, string reason)
    {
        // Raised first, so Disconnected events caused below are ignored; the finally block clears
        // it.
        Interlocked.Exchange(ref _bleDiscardSessionActive, 1);
        try
        {
            StopBleAdvertisementWatch();
            var client = _bleTouchClient;
            // Unhooked up front, so the deliberate drop below does not start link-lost handling.
            if (client is not null)
                client.Disconnected -= OnBleGattTouchDisconnected;
            // A stack disconnect is requested only for a connected client and a probe-reject or
            // connect-fail reason: 800 ms for the request inside a 1300 ms STA wait.
            if (ShouldRequestBleStackDisconnect(reason, client?.IsConnected == true) && client is not null)
            {
                TryRunOnStaSync(() =>
                {
                    client.TryRequestBleStackDisconnect(800);
                    return true;
                }, 1300);
                if (bluetoothAddress != 0)
                {
                    // Polls the OS link every 100 ms for up to 2000 ms, roughly 20 checks, and
                    // stops early once the link is down.
                    var deadline = Environment.TickCount64 + 2000;
                    while (Environment.TickCount64 < deadline)
                    {
                        if (!await BleXsGattClient.IsOsLinkConnectedAsync(bluetoothAddress).ConfigureAwait(true))
                            break;
                        await Task.Delay(100).ConfigureAwait(true);
                    }
                }
            }

            bool wasPublished;
            lock (_bleLock)
            {
                // Decided before teardown, which removes the entry, so only a session that was
                // published is reported as gone.
                wasPublished = !string.IsNullOrEmpty(_bleTouchDevicePath) && _bleDevices.ContainsKey(_bleTouchDevicePath);
            }
            TearDownBleTouchClient();
            if (wasPublished)
            {
                _ctx.InvalidateLayoutCache("BLE DiscardSession " + reason);
                _ctx.NotifyDeviceListChanged("BLE DiscardSession " + reason);
            }
            else
            {
                HidRefreshTrace.Log("DiscardSession " + reason + ": skip UI notify (BLE never published to device list)");
            }

            if (bluetoothAddress != 0)
            {
                // Recorded as the fallback target for EnsureBleTouchSessionAsync, then the link is
                // force-released with a 2500 ms limit.
                Volatile.Write(ref _bleAdvWatchTargetAddress, bluetoothAddress);
                await BleXsGattClient.ForceReleaseLinkAsync(bluetoothAddress, 2500).ConfigureAwait(true);
            }
            // The new generation invalidates older work and is handed to the watch.
            var generation = Interlocked.Increment(ref _bleTouchReconnectGeneration);
            ClearAdvReconnectArmed(reason);
            if (bluetoothAddress != 0)
                StartBleAdvertisementWatch(bluetoothAddress, generation);
        }
        finally
        {
            Interlocked.Exchange(ref _bleDiscardSessionActive, 0);
        }
    }

    private void TearDownBleTouchClient()
    {
        // Both flags are cleared first, so frames arriving during teardown are no longer treated
        // as a ready or suppressed session.
        Volatile.Write(ref _bleTouchUartSessionReady, false);
        Interlocked.Exchange(ref _suppressTouchAsUsbDuplicate, 0);
        var client = _bleTouchClient;
        // Nulled before Dispose, and Disconnected is unhooked, so disposal does not start
        // link-lost handling.
        _bleTouchClient = null;
        if (client is not null)
        {
            client.Disconnected -= OnBleGattTouchDisconnected;
            client.Dispose();
        }
        // Removes the path from the verified set and the cache but keeps the path string and
        // index; callers reset those when the session is truly gone.
        if (!string.IsNullOrEmpty(_bleTouchDevicePath))
        {
            _ctx.RemoveVerifiedPath(_bleTouchDevicePath);
            lock (_bleLock)
            {
                _bleDevices.Remove(_bleTouchDevicePath);
            }
        }
    }

    /// <summary>
    /// Adapts teardown to the Func&lt;bool&gt; shape that TryRunOnStaSync expects.
    /// </summary>
    private bool TearDownBleTouchClientOnSta()
    {
        TearDownBleTouchClient();
        return true;
    }

    private bool TryRunOnStaSync<T>(Func<T> func, int timeoutMs, out T result)
    {
        // With no host, returns false and a default result without running func.
        result = default!;
        var sta = _bleStaHost;
        if (sta is null)
            return false;
        return sta.TryRunSync(func, timeoutMs, out result);
    }

    /// <summary>
    /// For callers that only need to know whether the STA run completed.
    /// </summary>
    private bool TryRunOnStaSync(Func<bool> func, int timeoutMs)
        => TryRunOnStaSync(func, timeoutMs, out _);
}
