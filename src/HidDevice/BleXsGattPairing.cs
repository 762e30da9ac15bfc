/*
 * Keeps a live list of nearby BLE devices whose advertised local name contains a fixed substring,
 * fed by an active advertisement watcher, and offers static helpers to list matching system-paired
 * devices and to unpair one by address. StartScan replaces any running watcher and subscribes
 * OnAdvertisementReceived, which timestamps each matching packet and raises NearbyChanged only
 * when a device's name or RSSI changes. GetNearbySnapshot prunes entries unseen for three seconds
 * while a scan runs and returns them strongest first. One lock guards the watcher reference and
 * both dictionaries, and events are raised outside it; after Dispose, StartScan returns false.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Threading.Tasks;

using BluetoothLeDevice = Windows.Devices.Bluetooth.BluetoothLEDevice;
using BluetoothLEAdvertisementWatcher = Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcher;
using BluetoothLEAdvertisementWatcherStatus = Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementWatcherStatus;
using BluetoothLEAdvertisementReceivedEventArgs = Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisementReceivedEventArgs;
using BluetoothLEAdvertisement = Windows.Devices.Bluetooth.Advertisement.BluetoothLEAdvertisement;
using DeviceUnpairingResultStatus = Windows.Devices.Enumeration.DeviceUnpairingResultStatus;
using BluetoothLEScanningMode = Windows.Devices.Bluetooth.Advertisement.BluetoothLEScanningMode;

namespace CalmeFen.HidDevice
{
    /// <summary>
    /// Windows Runtime BLE：广播范围内的 XSBOARD（<see cref="BluetoothLEAdvertisementWatcher"/>）与配对操作。
    /// </summary>
    public sealed class BleXsGattPairing : IDisposable
    {
        /// <summary>
        /// Needed because watcher callbacks run on whatever thread the watcher raises them on,
        /// concurrently with callers of the public methods.
        /// </summary>
        private readonly object _lock = new();
        private BluetoothLEAdvertisementWatcher? _watcher;
        /// <summary>
        /// Keyed by Bluetooth address; _nearbySeenAt uses the same keys with the
        /// Environment.TickCount64 of the last matching packet, and the two are filled and emptied
        /// together.
        /// </summary>
        private readonly Dictionary<ulong, BlePairingDeviceItem> _nearby = new();
        private readonly Dictionary<ulong, long> _nearbySeenAt = new();
        private bool _disposed;

        /// <summary>
        /// Comparison is strictly greater: an entry seen at tick 10000 survives a snapshot at 13000
        /// and is dropped at 13001.
        /// </summary>
        private const long NearbyStaleMs = 3000;

        /// <summary>
        /// Raised without the lock held, possibly on the watcher's thread, so handlers touching UI
        /// must marshal themselves.
        /// </summary>
        public event Action? NearbyChanged;

        public bool IsScanning
        {
            get
            {
                // A watcher that stopped by itself (Stopped or Aborted) still sits in _watcher but
                // reports false here.
                lock (_lock)
                    return _watcher is { Status: BluetoothLEAdvertisementWatcherStatus.Started };
            }
        }

        public IReadOnlyList<BlePairingDeviceItem> GetNearbySnapshot()
        {
            lock (_lock)
            {
                // After StopScan no pruning happens, so the last-known entries stay in the
                // snapshot; pruning here never raises NearbyChanged.
                if (_watcher is not null)
                    DropStaleNearby(Environment.TickCount64);
                // Devices without an RSSI sort last through short.MinValue; the copy lets callers
                // enumerate outside the lock.
                return _nearby.Values.OrderByDescending(x => x.RssiDbm ?? short.MinValue).ToList();
            }
        }

        public void RemoveNearby(ulong bluetoothAddress)
        {
            bool removed;
            lock (_lock)
            {
                removed = _nearby.Remove(bluetoothAddress);
                _nearbySeenAt.Remove(bluetoothAddress);
            }
            // Only an address that was actually listed triggers a notification.
            if (removed)
                NearbyChanged?.Invoke();
        }

        public bool StartScan()
        {
            if (_disposed)
                return false;

            // Stopping first ensures at most one watcher holds the handler subscription.
            StopScan();

            // Active scanning requests scan responses, which can carry the local name the filter
            // depends on.
            var watcher = new BluetoothLEAdvertisementWatcher
            {
                ScanningMode = BluetoothLEScanningMode.Active
            };
            watcher.Received += OnAdvertisementReceived;

            try
            {
                watcher.Start();
            }
            catch (Exception)
            {
                // If Start throws, the new watcher is detached and stopped best-effort; the
                // previous scan has already been stopped and its entries remain.
                watcher.Received -= OnAdvertisementReceived;
                try
                {
                    watcher.Stop();
                }
                catch
                {
                }

                return false;
            }

            lock (_lock)
            {
                // The list is cleared only after a successful start.
                _nearby.Clear();
                _nearbySeenAt.Clear();
                _watcher = watcher;
            }

            NearbyChanged?.Invoke();
            return true;
        }

        public void StopScan()
        {
            BluetoothLEAdvertisementWatcher? w;
            // The reference is swapped out under the lock but stopped outside it, so Stop never
            // runs while the callback's lock is held here.
            lock (_lock)
            {
                w = _watcher;
                _watcher = null;
            }

            if (w is null)
                return;

            // Unsubscribing before Stop means no further packets are recorded, though a callback
            // already running can still finish.
            w.Received -= OnAdvertisementReceived;
            try
            {
                w.Stop();
            }
            catch
            {
            }
        }

        private void OnAdvertisementReceived(BluetoothLEAdvertisementWatcher sender, BluetoothLEAdvertisementReceivedEventArgs args)
        {
            // Packets arriving after Dispose are ignored.
            if (_disposed)
                return;

            var localName = TryGetLocalName(args.Advertisement);
            // Packets without a non-blank matching name are discarded entirely, so they neither
            // add a device nor refresh its timestamp.
            if (string.IsNullOrEmpty(localName) ||
                !localName.Contains("Jaltavel", StringComparison.OrdinalIgnoreCase))
                return;

            var addr = args.BluetoothAddress;
            // Zero is treated as no address, as in UnpairByAddressAsync.
            if (addr == 0)
                return;

            var rssi = args.RawSignalStrengthInDBm;
            var changed = false;
            lock (_lock)
            {
                // Refreshed on every matching packet even when nothing else changed, which keeps
                // the entry alive against the three-second pruning.
                _nearbySeenAt[addr] = Environment.TickCount64;
                // An identical name and RSSI means no event; otherwise the record is replaced,
                // with a null device ID since advertisements carry none.
                if (_nearby.TryGetValue(addr, out var prev) &&
                    string.Equals(prev.Name, localName, StringComparison.Ordinal) &&
                    prev.RssiDbm == rssi)
                {
                    changed = false;
                }
                else
                {
                    _nearby[addr] = new BlePairingDeviceItem(addr, localName, rssi, null);
                    changed = true;
                }
            }

            if (changed)
                NearbyChanged?.Invoke();
        }

        private static string? TryGetLocalName(BluetoothLEAdvertisement? adv)
        {
            if (adv is null)
                return null;

            // Whitespace-only names count as absent; others are trimmed before filtering.
            if (!string.IsNullOrWhiteSpace(adv.LocalName))
                return adv.LocalName.Trim();

            return null;
        }

        /// <summary>
        /// Caller must hold _lock; keys are collected first because removing from a dictionary
        /// while enumerating it throws.
        /// </summary>
        private void DropStaleNearby(long now)
        {
            var removed = new List<ulong>();
            foreach (var kv in _nearbySeenAt)
            {
                if (now - kv.Value > NearbyStaleMs)
                    removed.Add(kv.Key);
            }

            foreach (var addr in removed)
            {
                _nearby.Remove(addr);
                _nearbySeenAt.Remove(addr);
            }
        }

        /// <summary>枚举系统「已配对」BLE 设备中，名称含 Jaltavel 的项。</summary>
        public static async Task<IReadOnlyList<BlePairingDeviceItem>> ListPairedXsBoardsAsync(
            CancellationToken cancellationToken = default)
        {
            var entries = await BleXsGattClient.FindPairedAsync(cancellationToken).ConfigureAwait(false);
            var list = new List<BlePairingDeviceItem>();
            foreach (var e in entries)
            {
                cancellationToken.ThrowIfCancellationRequested();
                // Same case-insensitive name filter as scanning; results carry a device ID but no
                // RSSI.
                if (string.IsNullOrEmpty(e.Name) ||
                    !e.Name.Contains("Jaltavel", StringComparison.OrdinalIgnoreCase))
                    continue;
                list.Add(new BlePairingDeviceItem(e.BluetoothAddress, e.Name, null, e.DeviceId));
            }

            return list;
        }

        private static async Task<T> WaitOp<T>(Windows.Foundation.IAsyncOperation<T> operation, int? timeoutMs)
        {
            // A null, zero or negative timeout waits indefinitely.
            if (timeoutMs is null or <= 0)
                return await operation.AsTask().ConfigureAwait(false);

            // With 5000 the token fires after five seconds; the cancellation is turned into
            // TimeoutException after asking the operation itself to cancel.
            using var cts = new CancellationTokenSource(timeoutMs.Value);
            try
            {
                return await operation.AsTask(cts.Token).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                try
                {
                    operation.Cancel();
                }
                catch
                {
                }

                throw new TimeoutException();
            }
        }

        /// <summary>通过蓝牙地址移除系统内配对（等价于「设备」里「取消配对」）。</summary>
        public static async Task<(bool ok, string detail)> UnpairByAddressAsync(ulong bluetoothAddress, int? timeoutMs = null)
        {
            if (bluetoothAddress == 0)
                return (false, "invalid address");

            BluetoothLeDevice? device = null;
            try
            {
                device = await WaitOp(BluetoothLeDevice.FromBluetoothAddressAsync(bluetoothAddress), timeoutMs)
                    .ConfigureAwait(false);
                if (device is null)
                    return (false, "device not found");

                var pairing = device.DeviceInformation.Pairing;
                // A device that is already unpaired counts as success without calling UnpairAsync.
                if (!pairing.IsPaired)
                    return (true, "not paired");

                var result = await WaitOp(pairing.UnpairAsync(), timeoutMs).ConfigureAwait(false);
                // Both Unpaired and AlreadyUnpaired are success; the status name becomes the
                // detail text.
                if (result.Status == DeviceUnpairingResultStatus.Unpaired ||
                    result.Status == DeviceUnpairingResultStatus.AlreadyUnpaired)
                    return (true, result.Status.ToString());

                return (false, result.Status.ToString());
            }
            catch (TimeoutException)
            {
                // Either wait timing out yields "timeout"; any other exception is logged and its
                // message returned.
                return (false, "timeout");
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("BleXsGattPairing: UnpairByAddress", ex);
                return (false, ex.Message);
            }
            finally
            {
                // Runs on every path, including the early returns inside the try.
                device?.Dispose();
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            // Set before StopScan so packets arriving during shutdown are already dropped by the
            // callback.
            _disposed = true;
            StopScan();
            lock (_lock)
            {
                _nearby.Clear();
                _nearbySeenAt.Clear();
            }
        }
    }
}
