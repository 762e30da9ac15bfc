/*
 * Aggregates USB HID, BLE (created only when C3Wireless.Enabled) and Wi-Fi touch boards behind one
 * lazily created shared object that the rest of the program uses for scanning, device lists,
 * layouts and board commands. The three child managers receive this object as their
 * IDeviceManagerContext and call back into it to allocate device indices, track verified paths,
 * invalidate the layout cache and publish frames, shortcut keys and list changes through its
 * events. StartScanning arms a periodic scan timer. A separate device-watch timer runs only while
 * the info window is open, a Wi-Fi board is connected or a USB device is present. Provisioning,
 * alias writes, status queries and lamp commands each pick a USB, BLE or Wi-Fi channel and judge
 * success by parsing the board's reply. Dispose stops both timers, disposes the child managers and
 * clears the shared slot.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen.HidDevice;

/// <summary>USB + BLE + Wi-Fi 聚合（C3 主服务）。</summary>
public sealed class DeviceManager : IDisposable, IDeviceManagerContext
{
    // Instance property for singleton access
    private static DeviceManager? _sharedInstance;
    /// <summary>
    /// Guards lazy creation of the shared instance. Dispose takes the same lock, so clearing the
    /// slot cannot interleave with another thread creating or returning it.
    /// </summary>
    private static readonly object _instanceLock = new object();
    
    /// <summary>
    /// Builds the manager on first access. After Dispose has cleared the slot, the next read
    /// constructs a brand-new manager with new child managers.
    /// </summary>
    public static DeviceManager Instance
    {
        get
        {
            lock (_instanceLock)
            {
                if (_sharedInstance == null)
                {
                    _sharedInstance = new DeviceManager();
                }
                return _sharedInstance;
            }
        }
    }

    /// <summary>
    /// Serializes creating and stopping the device-watch timer, so concurrent SyncDeviceWatchTimer
    /// callers cannot both see a null timer and start two of them.
    /// </summary>
    private readonly object _deviceWatchLock = new();
    private readonly HidDeviceManager _hid;
    private readonly BleDeviceManager? _ble;
    private readonly WifiDeviceManager _wifi;
    private Timer? _deviceWatchTimer;
    /// <summary>
    /// Holds 0 or 1. SetDeviceInfoWindowOpen writes it with Interlocked, and the watch code reads
    /// it with Volatile. A nonzero value keeps the watch timer alive and makes each tick raise
    /// DeviceInfoWatchTick.
    /// </summary>
    private int _deviceInfoOpen;
    /// <summary>
    /// Re-entrancy flag for OnDeviceWatchTick. A tick that finds it already set returns at once, so
    /// a slow tick is skipped rather than overlapped by the next timer callback.
    /// </summary>
    private int _deviceWatchInFlight;
    private readonly object _verifiedLock = new();
    /// <summary>
    /// Paths marked as hardware-verified, compared case-insensitively. Only these keep their stored
    /// position and interactive flag when cached layouts are handed out.
    /// </summary>
    private readonly HashSet<string> _verifiedPaths = new(StringComparer.OrdinalIgnoreCase);
    private readonly object _layoutCacheLock = new();
    /// <summary>
    /// Bumped on every invalidation. QueryConnectedLayouts stores its result only if the generation
    /// it read before querying is still current, so a query that raced an invalidation does not
    /// save stale layouts.
    /// </summary>
    private int _layoutCacheGen;
    /// <summary>
    /// Next index returned by AllocateDeviceIndex. Each call returns the current value and then
    /// increments it, so the first device gets 0, the next gets 1, and so on.
    /// </summary>
    private int _nextIndex;
    private readonly object _indexLock = new();
    private Timer? _scanTimer;
    /// <summary>
    /// Flipped to 1 by the first StartScanning call. Later calls see 1 and queue an ordinary
    /// ScanNow instead of another startup probe.
    /// </summary>
    private int _startupProbeArmed;
    private Task _startupWifiBoardProbe = Task.CompletedTask;
    /// <summary>
    /// Replaced rather than reset by CancelWifiBoardProbe. A probe reads the token once when it
    /// starts, so cancelling the old source affects only probes that began before the swap.
    /// </summary>
    private CancellationTokenSource _wifiBoardProbeCancel = new();
    private readonly object _wifiBoardMemoryLock = new();
    /// <summary>
    /// Both lists are replaced as a whole under _wifiBoardMemoryLock, and readers receive copies,
    /// so no caller holds a list that is being mutated.
    /// </summary>
    private List<WifiMdnsEndpoint> _rememberedWifiBoards = new();
    private List<WifiMdnsEndpoint> _rememberedWifiSupplements = new();
    private readonly object _unreachableWifiHostsLock = new();
    /// <summary>
    /// IPv4 hosts that a probe found connected but not listable. They are stored in the form
    /// TryParseIpv4 outputs, and lookups parse their input the same way before comparing.
    /// </summary>
    private readonly HashSet<string> _unreachableWifiHosts = new(StringComparer.OrdinalIgnoreCase);
    private bool _disposed;

    /// <summary>
    /// Handed to child managers through IDeviceManagerContext.ContactIdStride.
    /// </summary>
    public const int ContactIdStride = 64;
    /// <summary>
    /// Serves as the default scan period and the watch-timer period. In TryProvisionWifiAsync it is
    /// also the threshold at or above which a USB timeout is passed through unclamped.
    /// </summary>
    public const int DeviceWatchIntervalMs = 5000;

    /// <summary>
    /// Copy of the last layout list that QueryConnectedLayouts was allowed to cache. It is null
    /// after any invalidation until the next successful query.
    /// </summary>
    private List<DeviceLayoutInfo>? _connectedLayoutsSnapshot;

    /// <summary>
    /// Each child manager receives this object as its context. _ble is left null when wireless is
    /// disabled, which is why every BLE member below goes through ?. and falls back to false, empty
    /// or a "not available" result. Only the HID manager's list-change event is wired here.
    /// </summary>
    private DeviceManager()
    {
        _hid = new HidDeviceManager(this);
        _wifi = new WifiDeviceManager(this);
        if (C3Wireless.Enabled)
        {
            _ble = new BleDeviceManager(this);
            _ble.StartStaHost();
        }
        _hid.DeviceListChanged += OnChildDeviceListChanged;
    }

    /// <summary>
    /// The first call with wireless enabled runs FirstScanThenProbeAsync on the thread pool;
    /// without wireless it queues a USB-only scan. Every later call queues a full ScanNow instead.
    /// In all cases the periodic timer is rebuilt with its first tick after intervalMs. For
    /// example, calling StartScanning() twice starts the probe once, then queues a ScanNow and
    /// restarts the 5000 ms timer.
    /// </summary>
    public void StartScanning(int intervalMs = DeviceWatchIntervalMs)
    {
        if (C3Wireless.Enabled)
            _wifi.StartLanWatch();
        // Interlocked.Exchange returns the previous value, so only the single caller that turns 0
        // into 1 takes the startup branch, even if calls race.
        if (Interlocked.Exchange(ref _startupProbeArmed, 1) == 0)
        {
            if (C3Wireless.Enabled)
                _startupWifiBoardProbe = Task.Run(() => FirstScanThenProbeAsync());
            else
            {
                _startupWifiBoardProbe = Task.CompletedTask;
                ThreadPool.QueueUserWorkItem(_ => { if (!_disposed) _hid.ScanNow(); });
            }
        }
        else
            ThreadPool.QueueUserWorkItem(_ => ScanNow());
        // Disposing the previous timer before creating the new one leaves exactly one periodic
        // scan timer running after repeated calls.
        _scanTimer?.Dispose();
        _scanTimer = new Timer(_ => ScanNow(), null, intervalMs, intervalMs);
    }

    /// <summary>
    /// Until StartScanning runs, this is Task.CompletedTask. With wireless disabled it stays
    /// completed, so awaiting it never blocks in that mode.
    /// </summary>
    public Task StartupWifiBoardProbe => _startupWifiBoardProbe;

    public bool IsStartupWifiBoardProbeCompleted => _startupWifiBoardProbe.IsCompleted;

    internal CancellationToken WifiBoardProbeToken => _wifiBoardProbeCancel.Token;

    /// <summary>「全部」Wi-Fi 扫描时丢弃在飞的启动探测，避免盖掉含 0 台的结果。</summary>
    public void CancelWifiBoardProbe()
    {
        // The fresh source is swapped in before the old one is cancelled. Probes started after
        // this call therefore see a live token, while any in-flight probe observes cancellation.
        // The catch lets a cancel on an already disposed source pass silently.
        var next = new CancellationTokenSource();
        var old = Interlocked.Exchange(ref _wifiBoardProbeCancel, next);
        try { old.Cancel(); }
        catch (ObjectDisposedException) { }
    }

    /// <summary>
    /// Runs one full scan first, then probes the boards that mDNS last saw on the LAN and turns the
    /// results into reachability notes, remembered lists and saved-board reconnections. It stops
    /// early when the manager is disposed or the probe token is cancelled.
    /// </summary>
    private async Task FirstScanThenProbeAsync()
    {
        try
        {
            ScanNow();
            if (_disposed)
                return;

            // The token is captured once, so the stop predicate and the check after the await both
            // refer to the same source, even if CancelWifiBoardProbe swaps in a new one meanwhile.
            var probeToken = WifiBoardProbeToken;
            var probe = await WifiBoardProbe.CollectAsync(
                this,
                WifiMdnsBrowser.LastLanBoards,
                null,
                () => _disposed || probeToken.IsCancellationRequested,
                WifiBoardBleRelease.OpenedOnly,
                probeToken).ConfigureAwait(false);

            // A probe that was cancelled, or that outlived the manager, returns here without
            // touching unreachable hosts, remembered boards, saved addresses or reconnections.
            if (_disposed || probeToken.IsCancellationRequested)
                return;

            // The reachable boards and supplements are split out first. Reachability is then
            // recorded, the lists and saved addresses are stored, and only after that is the Wi-Fi
            // manager asked to reconnect saved boards.
            WifiBoardProbe.CopyReachable(probe, out var boards, out var supplements);
            NoteWifiProbeReachability(probe);
            RememberWifiBoardList(boards, supplements);
            _wifi.ReconnectSavedBoards();
            WifiDebugLogger.Log($"startup probe boards={boards.Count} supplement={supplements.Count}");
        }
        catch (OperationCanceledException)
        {
            /* 「全部」扫描接管 */
        }
        catch (Exception ex)
        {
            // Any other failure is logged rather than left unobserved inside the fire-and-forget
            // task, so the startup probe task still completes.
            CrashLogger.LogException("DeviceManager.StartupWifiBoardProbe", ex);
        }
    }

    /// <summary>
    /// Stops only the periodic scan timer. The LAN watch started by StartScanning and the
    /// device-watch timer keep running.
    /// </summary>
    public void StopScanning()
    {
        _scanTimer?.Dispose();
        _scanTimer = null;
    }

    /// <summary>
    /// Does nothing after Dispose. USB is always scanned and Wi-Fi only when wireless is enabled;
    /// no BLE scan is triggered here.
    /// </summary>
    public void ScanNow()
    {
        if (_disposed)
            return;
        _hid.ScanNow();
        if (C3Wireless.Enabled)
            _wifi.ScanNow();
    }

    /// <summary>刷新缓存与在线状态；默认同时刷 Wi-Fi/BLE 触控与 USB 信息。</summary>
    public void RefreshConnectedDevicesCachedInfo(
        int timeoutMs = 2000,
        bool refreshWifiTouch = true,
        bool refreshBleTouch = true)
    {
        // The timeout applies only to the USB refresh. Suppress flags are recomputed afterwards,
        // because refreshed USB checksums and positions feed HasUsbProjectingSameChecksum.
        _hid.RefreshConnectedDevicesCachedInfo(timeoutMs);
        if (C3Wireless.Enabled)
        {
            if (refreshBleTouch)
                _ble?.RefreshDeviceListCache();
            if (refreshWifiTouch)
                _wifi.RefreshConnectedDeviceInfo();
        }
        RefreshUsbDuplicateSuppressFlags(false);
    }

    /// <summary>USB/BLE/WiFi 触控并存时：同 checksum 的无线或 BLE 不投影。</summary>
    public void RefreshUsbDuplicateSuppressFlags(bool notifyIfChanged = false)
    {
        // Each wireless manager decides its own suppress flag. notifyIfChanged is passed through,
        // so callers choose whether a flip raises a notification.
        _ble?.RefreshUsbDuplicateSuppressFlag(notifyIfChanged);
        _wifi.RefreshUsbDuplicateSuppressFlag(notifyIfChanged);
    }

    /// <summary>
    /// USB entries come first, then cached Wi-Fi entries. BLE devices are not added by this method.
    /// </summary>
    public List<HidDeviceInfo> GetConnectedDeviceList()
    {
        var list = new List<HidDeviceInfo>(_hid.GetConnectedDeviceList());
        list.AddRange(_wifi.GetCachedDeviceList());
        return list;
    }

    public bool TryGetTouchDevice(string path, out HidTouchDevice? device) =>
        _hid.TryGetTouchDevice(path, out device);

    /// <summary>
    /// Routes by path kind. An empty path returns false. A BLE path goes to the BLE manager and
    /// returns false when BLE is absent. A Wi-Fi path goes to the Wi-Fi manager. Any other path is
    /// treated as USB: an already open touch device is reused, or a temporary one is opened just
    /// for this call.
    /// </summary>
    public bool TrySetBoardPosition(string path, BoardPosition position, int timeoutMs = 3000)
    {
        if (string.IsNullOrEmpty(path))
            return false;

        if (BleXsGattConstants.IsBleDevicePath(path))
            return _ble?.TrySetBoardPosition(path, position, timeoutMs) ?? false;

        if (WifiDeviceManager.IsWifiDevicePath(path))
            return _wifi.TrySetBoardPosition(path, position, timeoutMs);

        if (TryGetTouchDevice(path, out var existing) && existing != null)
        {
            var ok = existing.SetBoardPosition(position, timeoutMs);
            if (ok)
            {
                // A USB position change alters layouts and whether a wireless session duplicating
                // this board must be suppressed, so both are refreshed after success.
                InvalidateConnectedLayoutsCache();
                RefreshUsbDuplicateSuppressFlags(false);
            }
            return ok;
        }

        // The using declaration disposes the temporary device on every exit. The && means
        // SetBoardPosition runs only when Open succeeded.
        using var dev = new HidTouchDevice(path);
        var openedOk = dev.Open() && dev.SetBoardPosition(position, timeoutMs);
        if (openedOk)
        {
            InvalidateConnectedLayoutsCache();
            RefreshUsbDuplicateSuppressFlags(false);
        }
        return openedOk;
    }

    /// <summary>依次在 USB、BLE、Wi-Fi 中按索引查路径。</summary>
    public string? GetDevicePathByIndex(int deviceIndex) =>
        _hid.GetDevicePathByIndex(deviceIndex)
        ?? _ble?.GetDevicePathByIndex(deviceIndex)
        ?? _wifi.GetDevicePathByIndex(deviceIndex);

    /// <summary>
    /// The first manager that recognises the path wins, checked in the order USB, BLE, Wi-Fi. When
    /// BLE is absent its check is skipped entirely.
    /// </summary>
    public bool TryGetDeviceIndexByPath(string? path, out int deviceIndex)
    {
        if (_hid.TryGetDeviceIndexByPath(path, out deviceIndex))
            return true;
        if (_ble?.TryGetDeviceIndexByPath(path, out deviceIndex) == true)
            return true;
        return _wifi.TryGetDeviceIndexByPath(path, out deviceIndex);
    }

    public List<(int, string)> GetConnectedDeviceDisplayList() =>
        _hid.GetConnectedDeviceDisplayList();

    /// <summary>
    /// Suppress flags are refreshed before querying so the child managers build layouts against
    /// current duplicate state. USB layouts come first, and the Wi-Fi query receives the USB layout
    /// count. The generation is read before the query and compared after it. For example, if it
    /// reads 4 and an invalidation bumps it to 5 mid-query, the list is still returned but not
    /// cached.
    /// </summary>
    public List<DeviceLayoutInfo> QueryConnectedLayouts()
    {
        _ble?.RefreshUsbDuplicateSuppressFlag(notifyIfChanged: false);
        _wifi.RefreshUsbDuplicateSuppressFlag(notifyIfChanged: false);
        int gen;
        lock (_layoutCacheLock)
            gen = _layoutCacheGen;
        var list = _hid.QueryConnectedLayouts();
        list.AddRange(_wifi.QueryConnectedLayouts(list.Count));
        lock (_layoutCacheLock)
        {
            if (gen == _layoutCacheGen)
                _connectedLayoutsSnapshot = new List<DeviceLayoutInfo>(list);
        }
        return list;
    }

    public void InvalidateConnectedLayoutsCache()
    {
        lock (_layoutCacheLock)
        {
            _connectedLayoutsSnapshot = null;
            // Only equality of generations is ever checked, so wrapping from int.MaxValue to
            // int.MinValue still counts as a change.
            unchecked { _layoutCacheGen++; }
        }
    }

    /// <summary>
    /// Copies the snapshot under the lock, then checks it against the live path-to-index pairs
    /// outside the lock, because that check calls into child managers. It returns null when there
    /// is no snapshot or the devices changed. Otherwise every entry is rebuilt with verification
    /// read at call time: an unverified board is reported at Center and as non-interactive whatever
    /// was cached.
    /// </summary>
    public List<DeviceLayoutInfo>? TryGetCachedConnectedLayoutsIfCurrent()
    {
        List<DeviceLayoutInfo>? snap;
        lock (_layoutCacheLock)
        {
            if (_connectedLayoutsSnapshot == null)
                return null;
            snap = new List<DeviceLayoutInfo>(_connectedLayoutsSnapshot);
        }

        if (!IsLayoutSnapshotCurrent(snap))
            return null;

        var result = new List<DeviceLayoutInfo>(snap.Count);
        foreach (var d in snap)
        {
            bool hardwareVerified;
            lock (_verifiedLock)
                hardwareVerified = _verifiedPaths.Contains(d.DevicePath);

            // New objects are built so callers cannot alter the cached snapshot. Position and
            // interactivity are downgraded rather than the entry being dropped, so unverified
            // boards still appear in the list.
            result.Add(new DeviceLayoutInfo
            {
                DeviceIndex = d.DeviceIndex,
                DevicePath = d.DevicePath,
                Position = hardwareVerified ? d.Position : BoardPosition.Center,
                SupportsInteractive = hardwareVerified && d.SupportsInteractive,
                HardwareVerified = hardwareVerified,
                DisplayName = d.DisplayName,
                ProductName = d.ProductName,
                WidthMm = d.WidthMm,
                HeightMm = d.HeightMm
            });
        }
        return result;
    }

    /// <summary>
    /// Prefers the cached layouts and falls back to a full query. Only boards that are both
    /// interactive and hardware-verified are offered.
    /// </summary>
    public List<(int, string)> GetAssignableDeviceDisplayList()
    {
        var layouts = TryGetCachedConnectedLayoutsIfCurrent()
                      ?? QueryConnectedLayouts();
        var result = new List<(int DeviceIndex, string Display)>(layouts.Count);
        foreach (var d in layouts)
        {
            if (!d.SupportsInteractive || !d.HardwareVerified)
                continue;
            result.Add((d.DeviceIndex, d.DisplayName));
        }
        return result;
    }

    /// <summary>向所有已连接设备下发物体模式开关。</summary>
    public void ApplyObjectShapeEnAllConnected(bool enabled, int timeoutMs = 2000) =>
        _hid.ApplyObjectShapeEnAllConnected(enabled, timeoutMs);

    /// <summary>
    /// The verified set must be replaced before the HID manager syncs input acceptance from it. The
    /// layout cache is then invalidated and listeners are told with a null reason.
    /// </summary>
    public void UpdateVerifiedPaths(IEnumerable<string> verifiedPaths)
    {
        ((IDeviceManagerContext)this).ReplaceVerifiedPaths(verifiedPaths);
        _hid.SyncAcceptInputFromVerifiedPaths();
        InvalidateConnectedLayoutsCache();
        DeviceListChanged?.Invoke(null);
    }

    // IDeviceManagerContext implementation
    int IDeviceManagerContext.ContactIdStride => ContactIdStride;

    bool IDeviceManagerContext.IsDisposed => _disposed;

    int IDeviceManagerContext.AllocateDeviceIndex()
    {
        lock (_indexLock)
        {
            return _nextIndex++;
        }
    }

    /// <summary>
    /// Null or empty paths are ignored here and in RemoveVerifiedPath, and IsVerifiedPath reports
    /// false for them.
    /// </summary>
    void IDeviceManagerContext.AddVerifiedPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        lock (_verifiedLock)
            _verifiedPaths.Add(path);
    }

    void IDeviceManagerContext.RemoveVerifiedPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return;
        lock (_verifiedLock)
            _verifiedPaths.Remove(path);
    }

    bool IDeviceManagerContext.IsVerifiedPath(string path)
    {
        if (string.IsNullOrEmpty(path))
            return false;
        lock (_verifiedLock)
            return _verifiedPaths.Contains(path);
    }

    /// <summary>
    /// The new set is built outside the lock, so enumerating the caller's sequence does not hold
    /// _verifiedLock; if enumeration throws, the old set stays intact. Paths that differ only in
    /// case collapse to one entry.
    /// </summary>
    void IDeviceManagerContext.ReplaceVerifiedPaths(IEnumerable<string> paths)
    {
        var newSet = new HashSet<string>(paths, StringComparer.OrdinalIgnoreCase);
        lock (_verifiedLock)
        {
            _verifiedPaths.Clear();
            foreach (var p in newSet)
                _verifiedPaths.Add(p);
        }
    }

    void IDeviceManagerContext.InvalidateLayoutCache(string? reason)
    {
        // The reason is traced before invalidating, with "?" standing in for null.
        // NotifyDeviceListChanged below does the same before raising DeviceListChanged.
        HidRefreshTrace.Log("InvalidateLayoutCache reason=" + (reason ?? "?"));
        InvalidateConnectedLayoutsCache();
    }

    void IDeviceManagerContext.NotifyDeviceListChanged(string? reason)
    {
        HidRefreshTrace.Log("NotifyDeviceListChanged → UI reason=" + (reason ?? "?"));
        DeviceListChanged?.Invoke(reason);
    }

    void IDeviceManagerContext.SyncDeviceWatchTimer() => SyncDeviceWatchTimer();

    /// <summary>
    /// A timer is needed while the manager is not disposed and at least one of these holds: the
    /// info window is open, a Wi-Fi board is connected, or USB has a device. An existing timer is
    /// left alone, so repeated syncs do not reset its 5000 ms period.
    /// </summary>
    private void SyncDeviceWatchTimer()
    {
        lock (_deviceWatchLock)
        {
            bool needTimer = !_disposed && (Volatile.Read(ref _deviceInfoOpen) != 0
                || _wifi.IsConnected
                || _hid.HasAnyDevice);
            if (!needTimer)
            {
                StopDeviceWatchTimerUnlocked();
                return;
            }
            if (_deviceWatchTimer != null)
                return;
            _deviceWatchTimer = new Timer(_ => OnDeviceWatchTick(), null, DeviceWatchIntervalMs, DeviceWatchIntervalMs);
        }
    }

    private void StopDeviceWatchTimer()
    {
        lock (_deviceWatchLock)
            StopDeviceWatchTimerUnlocked();
    }

    /// <summary>
    /// The caller must hold _deviceWatchLock. The field is cleared before disposing, so a later
    /// sync can create a new timer, and any exception from Dispose is swallowed.
    /// </summary>
    private void StopDeviceWatchTimerUnlocked()
    {
        var t = _deviceWatchTimer;
        _deviceWatchTimer = null;
        if (t == null)
            return;
        try
        {
            t.Dispose();
        }
        catch
        {
        }
    }

    /// <summary>
    /// Re-checks the same conditions as SyncDeviceWatchTimer, because a tick can fire after state
    /// changed but before the timer was stopped. The in-flight flag is released in finally, so an
    /// exception cannot leave later ticks permanently skipped.
    /// </summary>
    private void OnDeviceWatchTick()
    {
        if (_disposed)
            return;
        bool uiOpen = Volatile.Read(ref _deviceInfoOpen) != 0;
        bool hasUsb = _hid.HasAnyDevice;
        if (!uiOpen && !_wifi.IsConnected && !hasUsb)
            return;
        if (Interlocked.CompareExchange(ref _deviceWatchInFlight, 1, 0) != 0)
            return;
        try
        {
            // The Wi-Fi session watch with signal reading runs here only while the info window is
            // closed. With the window open, this tick raises DeviceInfoWatchTick instead. USB
            // boards get both pulses whenever any USB device exists.
            if (!uiOpen && _wifi.IsConnected)
                _wifi.TickSessionWatch(includeSignal: true);
            if (hasUsb)
            {
                _hid.PulsePassthroughLamp();
                _hid.PulseC3HostPresence();
            }
            if (uiOpen)
                DeviceInfoWatchTick?.Invoke();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("DeviceManager.DeviceWatch", ex);
        }
        finally
        {
            Interlocked.Exchange(ref _deviceWatchInFlight, 0);
        }
    }

    /// <summary>
    /// A checksum of 0 never matches. A USB board with the same checksum counts when its position
    /// is unknown or Center; any other position does not. Example: checksum 0x1A2B on a USB board
    /// at Center returns true, while the same board set to another position is skipped.
    /// </summary>
    bool IDeviceManagerContext.HasUsbProjectingSameChecksum(ushort checksum)
    {
        if (checksum == 0)
            return false;
        foreach (var d in _hid.GetConnectedDeviceList())
        {
            if (string.IsNullOrEmpty(d.DevicePath) || d.Checksum != checksum)
                continue;
            var pos = d.CollaborativeInfo?.BoardPosition;
            if (!pos.HasValue || pos.Value == BoardPosition.Center)
                return true;
        }
        return false;
    }

    /// <summary>
    /// Counts USB path/index pairs only; BLE and Wi-Fi sessions are not included.
    /// </summary>
    bool IDeviceManagerContext.HasAnyUsbTouchDevice()
    {
        return _hid.GetConnectedPathIndexPairs().Count > 0;
    }

    /// <summary>
    /// The Publish methods raise their events synchronously on whatever thread the child manager
    /// calls from, so handlers must not assume a UI thread.
    /// </summary>
    void IDeviceManagerContext.PublishFrameReceived(int deviceIndex, HidTouchFrame frame)
    {
        FrameReceived?.Invoke(deviceIndex, frame);
    }

    void IDeviceManagerContext.PublishEraserHullReceived(int deviceIndex, HidEraserHullFrame hull)
    {
        EraserHullReceived?.Invoke(deviceIndex, hull);
    }

    void IDeviceManagerContext.PublishShortcutKeyReceived(int deviceIndex, int keyIndex)
    {
        ShortcutKeyReceived?.Invoke(deviceIndex, keyIndex);
    }

    public event Action<int, HidTouchFrame>? FrameReceived;
    public event Action<int, HidEraserHullFrame>? EraserHullReceived;
    public event Action<string?>? DeviceListChanged;
    public event Action? DeviceInfoWatchTick;

    /// <summary>
    /// Both lists are copied, so later changes to the caller's collections do not leak in. Only the
    /// boards, not the supplements, are written to MeetingSetupStore, and that happens outside the
    /// lock.
    /// </summary>
    public void RememberWifiBoardList(
        IReadOnlyList<WifiMdnsEndpoint> boards,
        IReadOnlyList<WifiMdnsEndpoint> supplements)
    {
        lock (_wifiBoardMemoryLock)
        {
            _rememberedWifiBoards = boards.ToList();
            _rememberedWifiSupplements = supplements.ToList();
        }

        MeetingSetupStore.UpdateSavedAddresses(boards);
    }

    /// <summary>
    /// Considers only boards reported as connected with a parseable IPv4 address. A host that
    /// should be listed is cleared from the unreachable set. Otherwise it is added and forgotten by
    /// both LAN browsers. Entries for boards not reported as connected are left as they were.
    /// </summary>
    public void NoteWifiProbeReachability(WifiBoardProbeResult probe)
    {
        lock (_unreachableWifiHostsLock)
        {
            foreach (var board in probe.Boards)
            {
                if (!board.Connected)
                    continue;
                if (!WifiFdTouchClient.TryParseIpv4(board.Ip, out var host))
                    continue;

                if (WifiBoardProbe.ShouldListAfterRefresh(board))
                {
                    _unreachableWifiHosts.Remove(host);
                    continue;
                }

                _unreachableWifiHosts.Add(host);
                WifiMdnsBrowser.ForgetLanBoard(board.InstanceName, host);
                WifiWindowsDnssdBrowser.ForgetHost(host);
            }
        }
    }

    /// <summary>
    /// Unparseable or null input returns false rather than throwing, and ClearUnreachableWifiHost
    /// ignores such input the same way.
    /// </summary>
    public bool IsUnreachableWifiHost(string? host)
    {
        if (!WifiFdTouchClient.TryParseIpv4(host, out var normalized))
            return false;
        lock (_unreachableWifiHostsLock)
            return _unreachableWifiHosts.Contains(normalized);
    }

    public void ClearUnreachableWifiHost(string? host)
    {
        if (!WifiFdTouchClient.TryParseIpv4(host, out var normalized))
            return;
        lock (_unreachableWifiHostsLock)
            _unreachableWifiHosts.Remove(normalized);
    }

    /// <summary>
    /// Hands out fresh copies taken under the lock, so callers can modify them freely.
    /// </summary>
    public void CopyRememberedWifiBoards(
        out List<WifiMdnsEndpoint> boards,
        out List<WifiMdnsEndpoint> supplements)
    {
        lock (_wifiBoardMemoryLock)
        {
            boards = _rememberedWifiBoards.ToList();
            supplements = _rememberedWifiSupplements.ToList();
        }
    }

    public event Action<int, int>? ShortcutKeyReceived;

    /// <summary>经典蓝牙配对与「无线连接设置」界面：演示发布包不暴露（策略开关）。</summary>
    public static bool ShowClassroomWifiBleSettings => false;

    /// <summary>
    /// These BLE pairing wrappers do nothing, or return false, an empty list or (false, "BLE not
    /// available"), when wireless was disabled at construction and no BLE manager exists.
    /// </summary>
    public void BeginBlePairingUi() => _ble?.BeginPairingUi();

    public void EndBlePairingUi() => _ble?.EndPairingUi();

    public bool StartBlePairingScan(Action onNearbyChanged) =>
        _ble?.StartPairingScan(onNearbyChanged) ?? false;

    public void StopBlePairingScan() => _ble?.StopPairingScan();

    public IReadOnlyList<BlePairingDeviceItem> GetBlePairingNearbySnapshot() =>
        _ble?.GetPairingNearbySnapshot() ?? Array.Empty<BlePairingDeviceItem>();

    public Task<IReadOnlyList<BlePairingDeviceItem>> GetPairedXsBoardsAsync() =>
        _ble?.GetPairedXsBoardsAsync() ?? Task.FromResult<IReadOnlyList<BlePairingDeviceItem>>(Array.Empty<BlePairingDeviceItem>());

    public Task<(bool Ok, string Message)> ConnectXsBoardAsync(ulong bluetoothAddress) =>
        _ble?.ConnectXsBoardAsync(bluetoothAddress) ?? Task.FromResult((false, "BLE not available"));

    public Task<(bool Ok, string Message)> UnpairXsBoardAsync(ulong bluetoothAddress, int? timeoutMs = null) =>
        _ble?.UnpairXsBoardAsync(bluetoothAddress, timeoutMs) ?? Task.FromResult((false, "BLE not available"));

    public BlePairingDeviceItem? TryGetConnectedXsBoard() => _ble?.TryGetConnectedXsBoard();

    public Task<(bool Ok, string Message)> DisconnectXsBoardAsync() =>
        _ble?.DisconnectXsBoardAsync() ?? Task.FromResult((false, "BLE not available"));

    /// <summary>连接指定 Wi-Fi 板。多块时须传选中实例的 Host 与 InstanceName。</summary>
    public Task<(bool Ok, string Message)> ConnectWifiBoardAsync(
        string host,
        int port = WifiFdTouchClient.DefaultPort,
        string? instanceName = null,
        int? rssiDbm = null) =>
        _wifi.ConnectAsync(host, port, instanceName, rssiDbm, true);

    /// <summary>
    /// Convenience overload that seeds the result with USB-reported endpoints and does not clear
    /// the mDNS cache.
    /// </summary>
    public Task<IReadOnlyList<WifiMdnsEndpoint>> BrowseWifiBoardsAsync(
        TimeSpan? duration = null,
        CancellationToken cancellationToken = default) =>
        BrowseWifiBoardsAsync(duration, includeUsbSeed: true, cancellationToken);

    /// <param name="rescan">用户「搜索」：清 mDNS 缓存；校准过程扫描须为 false。</param>
    public async Task<IReadOnlyList<WifiMdnsEndpoint>> BrowseWifiBoardsAsync(
        TimeSpan? duration,
        bool includeUsbSeed,
        CancellationToken cancellationToken = default,
        bool rescan = false)
    {
        // Returns empty when wireless is disabled. Otherwise it browses mDNS for 3 seconds by
        // default. With USB seeding, mDNS results are merged by host first and USB endpoints after
        // them, so a board seen both ways yields one entry. The result comes from the dictionary
        // values, not from the browse order.
        if (!C3Wireless.Enabled)
            return Array.Empty<WifiMdnsEndpoint>();
        var fromMdns = await WifiMdnsBrowser.BrowseAsync(
                duration ?? TimeSpan.FromSeconds(3),
                null,
                true,
                cancellationToken,
                rescan)
            .ConfigureAwait(false);
        if (!includeUsbSeed)
            return fromMdns;
        var usb = ListUsbWifiEndpoints(queryMissing: true);
        if (usb.Count == 0)
            return fromMdns;
        var seenHosts = new Dictionary<string, WifiMdnsEndpoint>(StringComparer.OrdinalIgnoreCase);
        foreach (var m in fromMdns)
            WifiMdnsBrowser.MergeByHost(seenHosts, m);
        foreach (var u in usb)
            WifiMdnsBrowser.MergeByHost(seenHosts, u);
        WifiDebugLogger.Log($"mdns+usb merge count={seenHosts.Count} usb={usb.Count}");
        return new List<WifiMdnsEndpoint>(seenHosts.Values);
    }

    /// <summary>经 USB 读到的第一块已连 Wi-Fi 板端点。</summary>
    public WifiMdnsEndpoint? TryReadUsbWifiEndpoint()
    {
        // Queries missing USB Wi-Fi status if needed and returns the first endpoint in USB list
        // order, or null when no USB board reports a connected, parseable IPv4 address.
        var list = ListUsbWifiEndpoints(queryMissing: true);
        return list.Count > 0 ? list[0] : null;
    }

    /// <summary>枚举/扫描用：仅用 USB 已缓存的 Wi-Fi 状态，不查询缺失项。</summary>
    public IReadOnlyList<WifiMdnsEndpoint> ListCachedUsbWifiEndpoints() =>
        ListUsbWifiEndpoints(queryMissing: false);

    /// <summary>USB 是否已有缓存的 Wi-Fi 状态。</summary>
    public bool HasCachedWifiBoardStatus => _hid.TryGetCachedWifiBoardStatus(out _);

    /// <summary>
    /// Skips facts that have no status, are not connected, or have a blank or unparseable IP. For
    /// each remaining board, its alias is pushed to a matching Wi-Fi session without notifying. The
    /// instance name comes from the first LAN mDNS entry with the same host whose normalized name
    /// is non-blank; otherwise it is empty.
    /// </summary>
    public IReadOnlyList<WifiMdnsEndpoint> ListUsbWifiEndpoints(bool queryMissing)
    {
        var list = new List<WifiMdnsEndpoint>();
        foreach (var usb in _hid.ListUsbWifiFacts(queryMissing))
        {
            if (!usb.HasStatus || !usb.Status.Connected)
                continue;
            if (string.IsNullOrWhiteSpace(usb.Status.IpAddress))
                continue;
            if (!WifiFdTouchClient.TryParseIpv4(usb.Status.IpAddress, out var host))
                continue;
            // A side effect: listing endpoints also aligns any live Wi-Fi session's alias with
            // what USB reports for the same checksum and host.
            _wifi.TryApplyMatchingAlias(usb.Checksum, host, usb.Alias, usb.AliasKnown, false);
            string? mdnsName = null;
            foreach (var m in WifiMdnsBrowser.LastLanBoards)
            {
                if (!m.Host.Equals(host, StringComparison.OrdinalIgnoreCase))
                    continue;
                mdnsName = WifiDeviceManager.NormalizeBoardInstanceName(m.InstanceName);
                if (!string.IsNullOrWhiteSpace(mdnsName))
                    break;
            }
            WifiDebugLogger.Log(
                $"usb-seed name={mdnsName ?? "-"} alias={usb.Alias ?? "-"} ip={host} " +
                $"csum=0x{usb.Checksum:X4}");
            list.Add(new WifiMdnsEndpoint
            {
                InstanceName = mdnsName ?? string.Empty,
                Alias = usb.Alias,
                AliasKnown = usb.AliasKnown,
                Host = host,
                Port = WifiFdTouchClient.DefaultPort,
                RssiDbm = usb.Status.RssiDbm
            });
        }

        return list;
    }

    public Task DisconnectWifiBoardAsync(string? devicePath) =>
        _wifi.DisconnectAsync(devicePath);

    public bool IsWifiBoardConnected => _wifi.IsConnected;

    public string? WifiBoardPath => _wifi.ConnectedPath;

    /// <summary>
    /// True only while the BLE manager reports a session identity; false when BLE is absent.
    /// </summary>
    public bool IsBleBoardConnected => _ble?.GetTouchSessionIdentity() != null;

    /// <summary>已连接 USB 触控设备数量。</summary>
    public int UsbConnectedCount => _hid.ConnectedCount;

    public UsbLinkKind GetUsbLinkKind(string? path) => _hid.GetUsbLinkKind(path);

    /// <summary>Twin 暂停绘制时记下子板位置，供 USB 插拔后继续保持隔离。</summary>
    public void RememberPausedTwinBoardPosition(string path, BoardPosition position) =>
        _hid.RememberPausedTwinBoardPosition(path, position);

    /// <summary>BLE 会话与某块 USB 板是否为同一块（同 checksum）。</summary>
    public bool IsBleSessionSameAsUsbBoard()
    {
        // The BLE manager's own duplicate flag short-circuits. Otherwise the checksum of each
        // BLE-path entry in the combined list is compared with every USB entry, with zero
        // checksums ignored on both sides.
        if (_ble?.IsCurrentSessionUsbDuplicate == true)
            return true;
        if (!IsBleBoardConnected)
            return false;
        foreach (var ble in GetConnectedDeviceList())
        {
            if (!BleXsGattConstants.IsBleDevicePath(ble.DevicePath))
                continue;
            if (ble.Checksum == 0)
                continue;
            foreach (var usb in _hid.GetConnectedDeviceList())
            {
                if (usb.Checksum != 0 && usb.Checksum == ble.Checksum)
                    return true;
            }
        }
        return false;
    }

    /// <summary>
    /// Host and RssiDbm are set only on success. Ssid holds the trimmed label of a successful join,
    /// or null.
    /// </summary>
    public readonly record struct WifiProvisionResult(
        bool Ok,
        string Message,
        string? Host,
        int? RssiDbm,
        string? Ssid = null);

    /// <summary>
    /// 下发 Wi-Fi STA 凭据（SSID + 密码 + Apply）；须有 USB / BLE 信令通道。
    /// <paramref name="waitForConnect"/> 为追加等待；状态已可判定时立即返回，不耗满窗口。
    /// 默认 25 秒。
    /// </summary>
    public async Task<WifiProvisionResult> TryProvisionWifiAsync(
        string ssid,
        string? password,
        TimeSpan? waitForConnect = null,
        CancellationToken cancellationToken = default,
        bool preferUsb = false,
        string? usbDevicePath = null)
    {
        // Checks run before any channel is touched. The SSID must be non-blank and at most 32
        // UTF-16 characters. A null password becomes empty, and the password may be at most 60
        // UTF-8 bytes, so 21 CJK characters at 3 bytes each (63 bytes) are rejected.
        if (string.IsNullOrWhiteSpace(ssid))
            return ProvisionFailed(Localizer.GetString("wifi.provision.ssid_empty"));
        if (ssid.Length > 32)
            return ProvisionFailed(string.Format(
                Localizer.GetString("wifi.provision.ssid_too_long_fmt"),
                32));
        password ??= string.Empty;
        if (System.Text.Encoding.UTF8.GetByteCount(password) > 60)
            return ProvisionFailed(string.Format(
                Localizer.GetString("wifi.provision.pass_too_long_fmt"),
                60));

        // 平板热点场景：固定走调用方给出的 USB base_*，不经 BLE。
        bool useBleProvision;
        string? channelUsb;
        // An explicit USB path wins. Otherwise preferUsb false requires a BLE session, and
        // preferUsb true requires exactly one C3-ready USB board. For example, preferUsb with two
        // ready boards fails with no_link rather than guessing.
        if (!string.IsNullOrEmpty(usbDevicePath))
        {
            channelUsb = usbDevicePath;
            useBleProvision = false;
        }
        else if (!preferUsb)
        {
            if (!IsBleBoardConnected)
                return ProvisionFailed(Localizer.GetString("wifi.provision.no_link"));
            useBleProvision = true;
            channelUsb = null;
        }
        else
        {
            var usbPaths = ListC3ReadyUsbPaths();
            if (usbPaths.Count != 1)
                return ProvisionFailed(Localizer.GetString("wifi.provision.no_link"));
            channelUsb = usbPaths[0];
            useBleProvision = false;
        }

        if (channelUsb is null && !useBleProvision)
            return ProvisionFailed(Localizer.GetString("wifi.provision.no_link"));

        // USB timeouts below DeviceWatchIntervalMs are capped at 800 ms, while longer ones pass
        // through. For example, the 3000 ms credential sends become 800 ms on USB, and the 5000 ms
        // apply stays 5000 ms. BLE always receives the full timeout.
        byte[] Send(byte[] cmd, int timeoutMs)
        {
            if (channelUsb is not null)
            {
                int io = timeoutMs >= DeviceWatchIntervalMs ? timeoutMs : Math.Min(timeoutMs, 800);
                return _hid.SendFdCommand(channelUsb, cmd, io)!;
            }
            return _ble!.SendFdCommand(cmd, timeoutMs)!;
        }

        (bool Ok, WifiBoardStatus? Status) QueryStatus() =>
            channelUsb is not null
                ? QueryWifiBoardStatus(channelUsb)
                : QueryConnectedBleWifiStatus();

        // Three commands are sent in order (SSID, password, apply), and each must come back with
        // rc 0 before the next is sent. The blocking sends and status queries run through
        // Task.Run. When no ack arrives or it cannot be parsed, rc keeps 0xFF, and that is what
        // the failure message shows.
        try
        {
            var ssidCmd = HidFdCommandProtocol.BuildWifiSetSsid(ssid.Trim());
            var ackSsid = await Task.Run(() => Send(ssidCmd, 3000)).ConfigureAwait(false);
            byte rcSsid = 0xFF;
            if (ackSsid == null
                || !HidFdCommandProtocol.TryParseWifiProvisionAck(ssidCmd, ackSsid, out rcSsid)
                || rcSsid != 0)
                return ProvisionFailed(string.Format(
                    Localizer.GetString("wifi.provision.ssid_fail_fmt"), rcSsid));

            var passCmd = HidFdCommandProtocol.BuildWifiSetPassword(password);
            var ackPass = await Task.Run(() => Send(passCmd, 3000)).ConfigureAwait(false);
            byte rc = 0xFF;
            if (ackPass == null || !HidFdCommandProtocol.TryParseWifiProvisionAck(passCmd, ackPass, out rc) || rc != 0)
                return ProvisionFailed(string.Format(
                    Localizer.GetString("wifi.provision.pass_fail_fmt"), rc));

            var applyCmd = HidFdCommandProtocol.BuildWifiApplyCredentials();
            var ackApply = await Task.Run(() => Send(applyCmd, DeviceWatchIntervalMs)).ConfigureAwait(false);
            byte applyRc = 0xFF;
            if (ackApply == null
                || !HidFdCommandProtocol.TryParseWifiProvisionAck(applyCmd, ackApply, out applyRc)
                || applyRc != 0)
            {
                return ProvisionFailed(string.Format(
                    Localizer.GetString("wifi.provision.apply_fail_fmt"), applyRc));
            }

            // Polls about once a second until the deadline. A result counts only when the board
            // marks it ApplySettled: connected with a usable IP returns success, and settled but
            // not connected fails at once with join_timeout. With the 25 s default that is up to
            // about 25 polls. A zero or negative wait skips the loop and fails immediately.
            var budget = waitForConnect ?? TimeSpan.FromSeconds(25);
            long deadline = Environment.TickCount64 + (long)budget.TotalMilliseconds;
            while (Environment.TickCount64 < deadline)
            {
                cancellationToken.ThrowIfCancellationRequested();
                var (ok, status) = await Task.Run(QueryStatus).ConfigureAwait(false);
                if (ok && status != null && status.ApplySettled)
                {
                    if (status.Connected && TryUsableBoardIp(status.IpAddress, out var ip))
                    {
                        // An RSSI of 0 is reported as null. The label prefers the SSID the board
                        // reports and falls back to the trimmed requested one.
                        int? rssi = status.RssiDbm != 0 ? status.RssiDbm : null;
                        return ProvisionConnected(
                            string.IsNullOrWhiteSpace(status.Ssid) ? ssid.Trim() : status.Ssid, ip, rssi);
                    }
                    if (!status.Connected)
                        return ProvisionFailed(Localizer.GetString("wifi.provision.join_timeout"));
                }
                await Task.Delay(1000, cancellationToken).ConfigureAwait(false);
            }

            return ProvisionFailed(Localizer.GetString("wifi.provision.join_timeout"));
        }
        catch (OperationCanceledException)
        {
            return ProvisionFailed(Localizer.GetString("wifi.provision.cancelled"));
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("DeviceManager.TryProvisionWifiAsync", ex);
            // Any other failure is logged and its message returned, so callers always receive a
            // result object.
            return ProvisionFailed(ex.Message);
        }
    }

    private static WifiProvisionResult ProvisionFailed(string message) =>
        new WifiProvisionResult(false, message, null, null, null);

    /// <summary>
    /// The label is trimmed for Ssid and becomes null when blank, while the message uses it exactly
    /// as passed.
    /// </summary>
    private static WifiProvisionResult ProvisionConnected(string label, string ip, int? rssi) =>
        new WifiProvisionResult(
            true,
            string.Format(Localizer.GetString("wifi.provision.connected_fmt"), label, ip),
            ip,
            rssi,
            string.IsNullOrWhiteSpace(label) ? null : label.Trim());

    /// <summary>清除板上保存的 Wi-Fi 凭据：仅当恰有一条 USB/BLE/Wi-Fi 通道时发送。</summary>
    public async Task<(bool Ok, string Message)> TryClearWifiCredentialsAsync(
        CancellationToken cancellationToken = default)
    {
        // Task.Yield hands control back to the caller before any channel work, and the token is
        // then checked once. It is not passed to the send.
        await Task.Yield();
        cancellationToken.ThrowIfCancellationRequested();

        // Exactly one channel kind must be present, and USB and Wi-Fi must each have at most one
        // board. For example, one USB board plus a BLE session gives channels = 2 and fails. Both
        // failure paths and the success path return an empty message.
        var usbPaths = ListC3ReadyUsbPaths();
        bool hasUsb = usbPaths.Count > 0;
        bool hasBle = IsBleBoardConnected;
        int wifiLive = _wifi.LiveCount;
        int channels = (hasUsb ? 1 : 0) + (hasBle ? 1 : 0) + (wifiLive > 0 ? 1 : 0);
        if (usbPaths.Count > 1 || wifiLive > 1 || channels != 1)
            return (false, string.Empty);

        var cmd = HidFdCommandProtocol.BuildWifiClearCredentials();
        // The channel is picked by what exists: the single USB board with an 800 ms timeout, else
        // BLE, else the single live Wi-Fi board, each of the latter two with 3000 ms.
        var ack = usbPaths.Count == 1
            ? _hid.SendFdCommand(usbPaths[0], cmd, 800)
            : hasBle
                ? _ble?.SendFdCommand(cmd, 3000)
                : _wifi.SendFdCommand(cmd, 3000);
        byte rc = 0xFF;
        if (ack == null
            || !HidFdCommandProtocol.TryParseWifiProvisionAck(cmd, ack, out rc)
            || rc != 0)
        {
            return (false, string.Empty);
        }
        return (true, string.Empty);
    }

    /// <summary>
    /// 经 UTF-8 Alias 写入设备。<para/>
    /// <paramref name="devicePath"/> 传 Wi-Fi 路径时经 Wi-Fi 写；传 USB 时走 USB；传 null 时仅在
    /// 恰有一块 Wi-Fi 板在线时经 Wi-Fi 写。
    /// </summary>
    public (bool Ok, string Message) TrySetWifiBoardAlias(string? alias, string? devicePath = null)
    {
        // Null becomes empty and the alias is trimmed before the 48-byte UTF-8 limit is checked.
        // Any exception from building the command is turned into its message.
        alias = (alias ?? string.Empty).Trim();
        if (System.Text.Encoding.UTF8.GetBytes(alias).Length > 48)
            return (false, Localizer.GetString("wifi.alias.too_long"));

        byte[] cmd;
        try
        {
            cmd = HidFdCommandProtocol.BuildWifiSetAlias(alias);
        }
        catch (Exception ex)
        {
            return (false, ex.Message);
        }

        byte[]? resp;
        bool viaWifi = false;
        string? wifiDevicePath = null;
        // Routing: a Wi-Fi path goes to that session. No path with exactly one live Wi-Fi board
        // uses that board. Any other non-empty path is sent over USB with 800 ms. No path with
        // zero or several live Wi-Fi boards asks the user to specify a board. viaWifi becomes true
        // only when a reply came back.
        if (WifiDeviceManager.IsWifiDevicePath(devicePath))
        {
            resp = _wifi.SendFdCommand(devicePath!, cmd, 3000);
            viaWifi = resp != null;
            wifiDevicePath = devicePath;
        }
        else if (string.IsNullOrEmpty(devicePath) && _wifi.LiveCount == 1)
        {
            resp = _wifi.SendFdCommand(cmd, 3000);
            viaWifi = resp != null;
            wifiDevicePath = _wifi.ConnectedPath;
        }
        else if (!string.IsNullOrEmpty(devicePath))
        {
            resp = _hid.SendFdCommand(devicePath!, cmd, 800);
        }
        else
        {
            return (false, Localizer.GetString("wifi.alias.specify_board"));
        }

        byte rc = 0xFF;
        if (resp == null
            || !HidFdCommandProtocol.TryParseWifiProvisionAck(cmd, resp, out rc)
            || rc != 0)
        {
            return (false, string.Format(
                Localizer.GetString("wifi.alias.write_fail_fmt"), rc));
        }

        // After a Wi-Fi write, the session's display alias is updated with notification. If the
        // session identity is known, the HID manager also records the alias under that checksum
        // and IP, so a later USB connection of the same board can pick it up.
        if (viaWifi)
        {
            if (!string.IsNullOrEmpty(wifiDevicePath))
                _wifi.ApplyDisplayAlias(wifiDevicePath!, alias, notify: true);
            else
                _wifi.ApplyDisplayAlias(alias, notify: true);

            if (_wifi.TryGetSessionIdentity(wifiDevicePath, out var writeChecksum, out var writeIp))
                _hid.RememberWifiAliasForBoard(alias, writeChecksum, writeIp);
        }
        else if (!string.IsNullOrEmpty(devicePath))
        {
            // After a USB write, the alias is remembered on the open device. The board's checksum
            // is then looked up in the combined list; when it is non-zero, the alias is recorded
            // for that board and pushed to any matching Wi-Fi session with notification.
            if (TryGetTouchDevice(devicePath, out var usbDev) && usbDev != null)
                usbDev.RememberWifiAlias(alias);

            ushort checksum = 0;
            foreach (var d in GetConnectedDeviceList())
            {
                if (!string.Equals(d.DevicePath, devicePath, StringComparison.OrdinalIgnoreCase))
                    continue;
                checksum = d.Checksum;
                break;
            }
            if (checksum != 0)
            {
                _hid.RememberWifiAliasForBoard(alias, checksum, null);
                _wifi.TryApplyMatchingAlias(checksum, null, alias, aliasKnown: true, notify: true);
            }
        }
        return (true, string.Empty);
    }

    /// <summary>
    /// Both overloads only read what the Wi-Fi manager holds; nothing is queried from a board here.
    /// </summary>
    public bool TryGetWifiBoardAlias(out string? alias) => _wifi.TryGetBoardAlias(out alias);

    public bool TryGetWifiBoardAlias(string? devicePath, out string? alias) =>
        _wifi.TryGetBoardAlias(devicePath, out alias);

    public bool TryGetWifiInstanceName(string? devicePath, out string? name) =>
        _wifi.TryGetInstanceName(devicePath, out name);

    public IReadOnlyList<string> ConnectedWifiInstanceNames() => _wifi.ConnectedInstanceNames();

    internal List<WifiDeviceManager.LiveWifiBoard> ListLiveWifiBoards() => _wifi.ListLiveWifiBoards();

    /// <summary>USB 枚举完成后读 Wi-Fi IP 并对齐 live Alias。</summary>
    public void CaptureWifiAliasFromReady()
    {
        // With USB present, host presence is pulsed and, if a Wi-Fi session is live, cached USB
        // facts (no new queries) align aliases without notifying. The method then returns without
        // the Wi-Fi ready probe. Only when no USB device exists does the Wi-Fi manager capture the
        // alias itself.
        if (_hid.HasAnyDevice)
        {
            _hid.PulseC3HostPresence();
            if (_wifi.IsConnected)
            {
                foreach (var usb in _hid.ListUsbWifiFacts(queryMissing: false))
                {
                    var ip = usb.HasStatus ? usb.Status.IpAddress : null;
                    _wifi.TryApplyMatchingAlias(usb.Checksum, ip, usb.Alias, usb.AliasKnown, false);
                }
            }
            return;
        }

        _wifi.CaptureAliasFromReadyProbe();
    }

    public void TryRefreshWifiSsid() => _wifi.TryRefreshWifiSsid();

    /// <summary>投影页每 ~2s：按需从 USB 对齐 Alias、探测 Wi-Fi 判活掉线。</summary>
    public void MaintainWifiTouchSession() => _wifi.TickSessionWatch(includeSignal: false);

    /// <summary>
    /// The flag is written before syncing, so opening the window starts the watch timer
    /// immediately. Closing it stops the timer unless a Wi-Fi session or USB device still needs it.
    /// </summary>
    public void SetDeviceInfoWindowOpen(bool open)
    {
        Interlocked.Exchange(ref _deviceInfoOpen, open ? 1 : 0);
        SyncDeviceWatchTimer();
    }

    /// <summary>写入笔杆灯缓存并异步推给 USB 设备；推送前缓存若已被覆盖则跳过。</summary>
    public void SetPassthroughLamp(byte lamp)
    {
        // The value is stored first and the push is queued. The worker pushes only if the cache
        // still holds the same value. For example, SetPassthroughLamp(3) followed quickly by
        // SetPassthroughLamp(5) lets the first worker see 5, skip, and leave the push to the
        // second worker; a clear in between makes both skip.
        Volatile.Write(ref s_passthroughLamp, lamp);
        ThreadPool.QueueUserWorkItem(_ =>
        {
            // 推送前再读一次缓存,若期间又被下一拍/Reset 覆盖就跳过本次过期推送。
            if (!TryGetPassthroughLamp(out var current) || current != lamp)
                return;
            try
            {
                _hid.SendLampToPassthrough(current);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("SetPassthroughLamp", ex);
            }
        });
    }

    /// <summary>清掉笔杆灯缓存。</summary>
    public void ClearPassthroughLamp() => Volatile.Write(ref s_passthroughLamp, -1);

    /// <summary>最近一次笔杆灯值（无缓存时返回 false）。</summary>
    internal static bool TryGetPassthroughLamp(out byte lamp)
    {
        // -1 marks "no value". The range check keeps the byte cast from truncating anything
        // outside 0..255.
        int v = Volatile.Read(ref s_passthroughLamp);
        if (v < 0 || v > 255) { lamp = 0; return false; }
        lamp = (byte)v;
        return true;
    }

    /// <summary>写入笔灯跟随值（仅接受常亮灯色）。</summary>
    public void SetMeetingPenLedFollow(byte lamp)
    {
        // Non-steady lamp values are ignored, leaving the previous follow value in place.
        if (!HidFdCommandProtocol.IsSteadyLamp(lamp))
            return;
        Volatile.Write(ref s_meetingPenLedSlot, lamp);
    }

    /// <summary>清除笔灯跟随值。</summary>
    public void ClearMeetingPenLedFollow()
    {
        Volatile.Write(ref s_meetingPenLedSlot, -1);
    }

    /// <summary>当前笔灯跟随值（无有效值时返回 false）。</summary>
    internal static bool TryGetMeetingPenLedFollow(out byte slot)
    {
        // The value is validated again on read, so only a steady lamp is ever reported.
        int v = Volatile.Read(ref s_meetingPenLedSlot);
        if (v < 0 || !HidFdCommandProtocol.IsSteadyLamp((byte)v))
        {
            slot = 0;
            return false;
        }
        slot = (byte)v;
        return true;
    }

    /// <summary>
    /// Static and initialized to -1 (empty). Because they are static, both values survive Dispose
    /// and are seen by a newly created shared instance.
    /// </summary>
    private static int s_meetingPenLedSlot = -1;
    private static int s_passthroughLamp = -1;

    /// <summary>
    /// 向 USB C3、BLE、Wi-Fi 并行下发笔灯 FD；任一通道确认即返回 true。
    /// </summary>
    public bool TrySetPenLed(byte lamp)
    {
        // Requires wireless and a steady lamp, and a command-build failure returns false. The
        // three channels run through Parallel.Invoke, which waits for all of them, and each writes
        // only its own flag. Each lambda catches and logs its own exceptions, so one failing
        // channel neither aborts the others nor makes Parallel.Invoke throw. USB sends go only to
        // C3-kind interactive boards.
        if (!C3Wireless.Enabled || !HidFdCommandProtocol.IsSteadyLamp(lamp))
            return false;
        byte[] cmd;
        try
        {
            cmd = HidFdCommandProtocol.BuildSetPenLed(lamp);
        }
        catch
        {
            return false;
        }
        bool usbOk = false;
        bool bleOk = false;
        bool wifiOk = false;
        // USB / BLE / Wi-Fi 三链路并行发（彼此 stream 独立）。
        Parallel.Invoke(
            () =>
            {
                try
                {
                    usbOk = _hid.SendFdToEachInteractive(
                        cmd,
                        800,
                        resp => IsWifiCommandAck(cmd, resp),
                        onlyKind: XsWirelessKind.C3);
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("TrySetPenLed usb", ex);
                }
            },
            () =>
            {
                try
                {
                    if (IsBleBoardConnected)
                        bleOk = IsWifiCommandAck(cmd, _ble?.SendFdCommand(cmd, 800));
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("TrySetPenLed ble", ex);
                }
            },
            () =>
            {
                try
                {
                    if (IsWifiBoardConnected)
                    {
                        wifiOk = _wifi.SendFdToEveryLive(cmd, 800,
                            resp => IsWifiCommandAck(cmd, resp));
                    }
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("TrySetPenLed wifi", ex);
                }
            });
        return usbOk || bleOk || wifiOk;
    }

    /// <summary>
    /// 快捷键确认的灯光反馈：普通 USB 路径写灯亮度；BLE/Wi-Fi 或 C3 USB 路径发快捷键脉冲灯命令。
    /// </summary>
    public bool TryPulseShortcutAckLed(int deviceIndex)
    {
        // Any path that is not Wi-Fi, not BLE and not a C3 USB board under wireless gets a plain
        // lamp write of 255 with a 300 ms timeout, checked with IsCommandAck. With wireless
        // disabled every USB path takes this branch. Everything else needs wireless, a path, and a
        // Wi-Fi, BLE or C3 USB target, and receives the pulse command over its own channel with
        // 800 ms, requiring an rc 0 ack.
        var path = GetDevicePathByIndex(deviceIndex);
        if (!string.IsNullOrEmpty(path) && !WifiDeviceManager.IsWifiDevicePath(path)
            && !BleXsGattConstants.IsBleDevicePath(path)
            && !(C3Wireless.Enabled && _hid.GetWirelessKind(path) == XsWirelessKind.C3))
        {
            var set = HidFdCommandProtocol.BuildSetLamp(255);
            var ackUsb = _hid.SendFdCommand(path, set, 300);
            return ackUsb != null && HidFdCommandProtocol.IsCommandAck(set, ackUsb);
        }
        if (!C3Wireless.Enabled || string.IsNullOrEmpty(path))
            return false;
        if (!WifiDeviceManager.IsWifiDevicePath(path)
            && !BleXsGattConstants.IsBleDevicePath(path)
            && _hid.GetWirelessKind(path) != XsWirelessKind.C3)
            return false;

        var cmd = HidFdCommandProtocol.BuildPulseShortcutLed();
        byte[]? ack;
        if (WifiDeviceManager.IsWifiDevicePath(path))
            ack = _wifi.SendFdCommand(path, cmd, 800);
        else if (BleXsGattConstants.IsBleDevicePath(path))
            ack = _ble?.SendFdCommand(cmd, 800);
        else
            ack = _hid.SendFdCommand(path, cmd, 800);
        return ack != null && IsWifiCommandAck(cmd, ack);
    }

    /// <summary>
    /// A null reply is not an ack. Otherwise the reply must parse against the sent command and
    /// carry rc 0.
    /// </summary>
    private static bool IsWifiCommandAck(byte[] cmd, byte[]? resp)
    {
        if (resp == null)
            return false;
        byte rc = 0xFF;
        return HidFdCommandProtocol.TryParseWifiProvisionAck(cmd, resp, out rc)
               && rc == 0;
    }

    private static bool TryUsableBoardIp(string? text, out string ip)
    {
        if (!WifiFdTouchClient.TryParseIpv4(text, out ip) || ip == "0.0.0.0")
        {
            ip = string.Empty;
            return false;
        }
        return true;
    }

    /// <summary>读当前唯一通道上 C3 的 Wi-Fi 状态（BLE 优先，其次唯一 USB，再次唯一 Wi-Fi）。</summary>
    public (bool Ok, WifiBoardStatus? Status) QueryWifiBoardStatus(bool preferUsb = false)
    {
        // With preferUsb, only a single C3-ready USB board is used. Otherwise the order is BLE,
        // then a single ready USB board, then a single live Wi-Fi board. Several USB or Wi-Fi
        // boards with no BLE session return (false, null).
        if (preferUsb)
        {
            var ready = ListC3ReadyUsbPaths();
            if (ready.Count != 1)
                return (false, null);
            return QueryWifiBoardStatus(ready[0]);
        }
        if (IsBleBoardConnected)
            return QueryConnectedBleWifiStatus();
        var usbPaths = ListC3ReadyUsbPaths();
        if (usbPaths.Count == 1)
            return QueryWifiBoardStatus(usbPaths[0]);
        if (_wifi.LiveCount == 1)
            return QueryWifiBoardStatus(useUsb: false, useBle: false, useWifi: true);
        return (false, null);
    }

    /// <summary>已连接且 C3 就绪的 USB 路径。</summary>
    private List<string> ListC3ReadyUsbPaths()
    {
        // Keeps entries that are connected, have C3Ready exactly true (null counts as not ready)
        // and have a non-empty path.
        var paths = new List<string>();
        foreach (var info in _hid.GetConnectedDeviceList())
        {
            if (!info.IsConnected)
                continue;
            if (info.C3Ready != true || string.IsNullOrEmpty(info.DevicePath))
                continue;
            paths.Add(info.DevicePath!);
        }
        return paths;
    }

    /// <summary>经指定 USB 路径读 Wi-Fi 状态。</summary>
    public (bool Ok, WifiBoardStatus? Status) QueryWifiBoardStatus(string? usbDevicePath)
    {
        // A null or empty path fails at once instead of falling through to the flag-based channel
        // choice.
        if (string.IsNullOrEmpty(usbDevicePath))
            return (false, null);
        return QueryWifiBoardStatus(useUsb: true, useBle: false, useWifi: false, usbDevicePath);
    }

    private (bool Ok, WifiBoardStatus? Status) QueryConnectedBleWifiStatus()
    {
        // Uses a 3000 ms timeout and fails both on no reply and on a reply that does not parse as
        // a status response.
        if (!IsBleBoardConnected || _ble == null)
            return (false, null);
        var cmd = HidFdCommandProtocol.BuildWifiStatusQuery();
        var resp = _ble.SendFdCommand(cmd, 3000);
        if (resp == null)
            return (false, null);
        return HidFdCommandProtocol.TryParseWifiStatusResponse(cmd, resp, out var st)
            ? (true, st)
            : (false, null);
    }

    /// <summary>
    /// An explicit USB path takes priority. Otherwise the flags are tried in the order BLE, USB
    /// (only with exactly one ready board), Wi-Fi (only with exactly one live board). Nothing sent,
    /// or an unparseable reply, gives (false, null).
    /// </summary>
    private (bool Ok, WifiBoardStatus? Status) QueryWifiBoardStatus(
        bool useUsb,
        bool useBle,
        bool useWifi,
        string? usbDevicePath = null)
    {
        var cmd = HidFdCommandProtocol.BuildWifiStatusQuery();
        byte[]? resp = null;
        if (!string.IsNullOrEmpty(usbDevicePath))
            resp = _hid.SendFdCommand(usbDevicePath, cmd, 800);
        else if (useBle)
            resp = _ble?.SendFdCommand(cmd, 3000);
        else if (useUsb)
        {
            var ready = ListC3ReadyUsbPaths();
            if (ready.Count == 1)
                resp = _hid.SendFdCommand(ready[0], cmd, 800);
        }
        else if (useWifi && _wifi.LiveCount == 1)
            resp = _wifi.SendFdCommand(cmd, 3000);
        if (resp == null || !HidFdCommandProtocol.TryParseWifiStatusResponse(cmd, resp, out var st))
            return (false, null);
        return (true, st);
    }

    /// <summary>
    /// Counts USB devices and Wi-Fi touch sessions only; a BLE session does not raise this count or
    /// HasAnyDevice.
    /// </summary>
    public int ConnectedCount => _hid.ConnectedCount + _wifi.GetTouchSessions().Count;

    public int VerifiedDeviceCount
    {
        get { lock (_verifiedLock) return _verifiedPaths.Count; }
    }

    public bool HasAnyDevice => ConnectedCount > 0;

    /// <summary>
    /// Builds the live path-to-index map from USB and then Wi-Fi, where a Wi-Fi entry overwrites a
    /// USB entry with the same path. The snapshot is current only when the counts match and every
    /// snapshot path maps to the same index. For example, a board that reconnected under a new
    /// index fails the check even though its path is unchanged.
    /// </summary>
    private bool IsLayoutSnapshotCurrent(List<DeviceLayoutInfo> snap)
    {
        var current = new Dictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        foreach (var (path, idx) in _hid.GetConnectedPathIndexPairs())
            current[path] = idx;
        foreach (var (path, idx) in _wifi.GetTouchSessions())
            current[path] = idx;
        if (current.Count != snap.Count)
            return false;

        foreach (var d in snap)
        {
            if (!current.TryGetValue(d.DevicePath, out var idx) || idx != d.DeviceIndex)
                return false;
        }
        return true;
    }

    /// <summary>
    /// Runs when the HID list changes. Suppress flags are recomputed with notification, the watch
    /// timer is started or stopped to match, and listeners are told with a null reason.
    /// </summary>
    private void OnChildDeviceListChanged()
    {
        _ble?.RefreshUsbDuplicateSuppressFlag(notifyIfChanged: true);
        _wifi.RefreshUsbDuplicateSuppressFlag(notifyIfChanged: true);
        SyncDeviceWatchTimer();
        DeviceListChanged?.Invoke(null);
    }

    /// <summary>
    /// Repeat calls return early. _disposed is set first, so scans, watch ticks and probes that are
    /// still running see it and stop. Both timers are stopped before the child managers are
    /// disposed. The shared slot is cleared only if it still points to this object, so disposing a
    /// stale instance leaves a newer one in place.
    /// </summary>
    public void Dispose()
    {
        if (_disposed)
            return;

        _disposed = true;
        StopDeviceWatchTimer();
        StopScanning();
        _ble?.Dispose();
        _wifi.Dispose();
        _hid.Dispose();
        InvalidateConnectedLayoutsCache();
        
        // Clear singleton instance
        lock (_instanceLock)
        {
            if (_sharedInstance == this)
            {
                _sharedInstance = null;
            }
        }
    }
}
