/*
 * Gathers WiFi status for nearby boards in one pass, and only one pass runs at a time. The status
 * comes over USB, then over Bluetooth LE, then from a LAN browse and the sessions the device
 * manager already holds. The nested Run object carries the pass's state, including whether it
 * opened a BLE link that must be closed again. Run merges the reports from every channel into one
 * card per board, deduplicated by IP address or board name, and then pings each card's address.
 * CopyReachable turns a finished result into endpoint lists, and ShouldListAfterRefresh is its
 * filter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen.HidDevice;

/// <summary>
/// Collects WiFi facts for one pass.
/// </summary>
public static class WifiBoardProbe
{
    /// <summary>Пакетов ICMP на хост при опросе журнала.</summary>
    public const int RefreshPingAttempts = 3;
    /// <summary>
    /// Binary semaphore that serialises CollectAsync, so two passes never drive the BLE scan or
    /// connection at the same time.
    /// </summary>
    private static readonly SemaphoreSlim Gate = new(1, 1);

    /// <summary>
    /// Проходы идут строго по одному.
    /// Ждём замка, не пропускаем.
    /// </summary>
    public static async Task<WifiBoardProbeResult> CollectAsync(
        DeviceManager deviceManager,
        IReadOnlyList<WifiMdnsEndpoint> known,
        Action<WifiBoardProbeStep>? onStep,
        Func<bool>? cancelled,
        WifiBoardBleRelease bleRelease,
        CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(deviceManager);

        try
        {
            // If the token fires while waiting, the semaphore was never acquired, so the catch
            // returns before the try/finally that releases it.
            await Gate.WaitAsync(cancellationToken).ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            return WifiBoardProbeResult.Empty;
        }

        try
        {
            // Checked again after the lock is taken, because the wait behind an earlier pass may
            // have been long enough for the caller to give up.
            if (cancelled?.Invoke() == true || cancellationToken.IsCancellationRequested)
                return WifiBoardProbeResult.Empty;

            // A fresh Run per pass keeps the per-pass flags, such as _openedBle, from leaking
            // between calls.
            var run = new Run(deviceManager, known, onStep, cancelled, bleRelease, cancellationToken);
            return await run.ExecuteAsync().ConfigureAwait(false);
        }
        finally
        {
            Gate.Release();
        }
    }

    /// <summary>Карточки, которые после опроса остаются в списке; без скана или ping — ещё и в дополнения.</summary>
    public static void CopyReachable(
        WifiBoardProbeResult probe,
        out List<WifiMdnsEndpoint> reachable,
        out List<WifiMdnsEndpoint> supplements)
    {
        // Both lists start empty, so an empty probe yields two empty lists rather than nulls.
        reachable = [];
        supplements = [];
        if (probe.Boards.Count == 0)
            return;

        foreach (var board in probe.Boards)
        {
            // Cards without a connection or an IP are dropped entirely and appear in neither list.
            if (!ShouldListAfterRefresh(board))
                continue;
            // A missing port falls back to the client default, and AliasKnown is true only when
            // the card carries a non-blank alias.
            var endpoint = new WifiMdnsEndpoint
            {
                InstanceName = WifiDeviceManager.NormalizeBoardInstanceName(board.InstanceName) ?? string.Empty,
                Alias = board.Alias,
                AliasKnown = !string.IsNullOrWhiteSpace(board.Alias),
                Host = board.Ip,
                Port = board.Port > 0 ? board.Port : WifiFdTouchClient.DefaultPort,
                RssiDbm = board.RssiDbm,
                Ssid = string.IsNullOrWhiteSpace(board.Ssid) ? null : board.Ssid.Trim(),
                PingOk = board.PingOk,
            };
            reachable.Add(endpoint);
            // Supplements are the listed boards that the mDNS browse did not find, or whose ping
            // failed; a board found by scan and pinged successfully goes only into reachable.
            if (board.Scan == null || !board.PingOk)
                supplements.Add(endpoint);
        }
    }

    /// <summary>
    /// Плата остаётся в журнале, пока есть связь и известный адрес.
    /// </summary>
    internal static bool ShouldListAfterRefresh(WifiBoardFact board)
    {
        // Both conditions are required: a connected card with a blank IP is excluded, and so is a
        // card with an IP that is not connected.
        return board.Connected && !string.IsNullOrWhiteSpace(board.Ip);
    }

    /// <summary>
    /// Holds one pass's inputs and mutable state, and runs the channels in a fixed order: USB, BLE,
    /// LAN browse, live sessions, then merge and ping.
    /// </summary>
    private sealed class Run
    {
        private readonly DeviceManager _deviceManager;
        private readonly List<WifiMdnsEndpoint> _known;
        private readonly Action<WifiBoardProbeStep>? _onStep;
        private readonly Func<bool>? _cancelled;
        private readonly WifiBoardBleRelease _bleRelease;
        private readonly CancellationToken _cancellationToken;
        /// <summary>
        /// Set as soon as this pass tries to connect a BLE board itself, even if the connection
        /// then fails, so ShouldReleaseBle still asks for a disconnect.
        /// </summary>
        private bool _openedBle;

        public Run(
            DeviceManager deviceManager,
            IReadOnlyList<WifiMdnsEndpoint>? known,
            Action<WifiBoardProbeStep>? onStep,
            Func<bool>? cancelled,
            WifiBoardBleRelease bleRelease,
            CancellationToken cancellationToken)
        {
            _deviceManager = deviceManager;
            // The known endpoints are copied into a private list; a null input becomes an empty
            // list.
            _known = known != null ? known.ToList() : [];
            _onStep = onStep;
            _cancelled = cancelled;
            _bleRelease = bleRelease;
            _cancellationToken = cancellationToken;
        }

        public async Task<WifiBoardProbeResult> ExecuteAsync()
        {
            // Tracks whether the normal path already released BLE, so the finally block does not
            // disconnect a second time.
            var bleReleased = false;
            try
            {
                if (IsCancelled())
                    return WifiBoardProbeResult.Empty;

                _onStep?.Invoke(WifiBoardProbeStep.Usb);
                var usbPaths = SnapshotUsbPaths();
                // usbPlugged reflects whether any qualifying device path exists, even if none of
                // them answered a status query.
                var usbPlugged = usbPaths.Count > 0;
                var usb = ReadUsbLinks(usbPaths);
                if (IsCancelled())
                    return new WifiBoardProbeResult(usbPlugged, []);

                _onStep?.Invoke(WifiBoardProbeStep.Bluetooth);
                var ble = await QueryOverBleAsync().ConfigureAwait(false);
                // BLE is released before the LAN step, so the LAN browse and pings run without a
                // BLE session this pass opened and, in OpenedOrExisting mode, without any BLE
                // board connection.
                if (ShouldReleaseBle())
                {
                    await ReleaseBleAsync().ConfigureAwait(false);
                    bleReleased = true;
                }

                if (IsCancelled())
                    return new WifiBoardProbeResult(usbPlugged, []);

                _onStep?.Invoke(WifiBoardProbeStep.Lan);
                var scanned = await ScanLanAsync().ConfigureAwait(false);
                // Sessions already open in the device manager are merged in as the Tcp channel by
                // AttachLive.
                var live = _deviceManager.ListLiveWifiBoards();

                var boards = MergeBoards(usb, ble, scanned, live);
                // Pings run one after another, so the total time grows with the number of merged
                // cards.
                foreach (var board in boards)
                    await ProbeAsync(board).ConfigureAwait(false);

                return new WifiBoardProbeResult(usbPlugged, boards);
            }
            finally
            {
                // Runs on cancellation or exceptions too, so a BLE link opened by this pass is
                // always closed; errors here are swallowed so they cannot hide the original
                // outcome.
                if (!bleReleased && ShouldReleaseBle())
                {
                    try { await ReleaseBleAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
        }

        private bool IsCancelled() =>
            _cancellationToken.IsCancellationRequested || _cancelled?.Invoke() == true;

        /// <summary>
        /// Returns false when cancelled before, during or after the delay, so callers can use it
        /// directly as a loop-continue test.
        /// </summary>
        private async Task<bool> PauseAsync(int milliseconds)
        {
            if (IsCancelled())
                return false;
            try
            {
                await Task.Delay(milliseconds, _cancellationToken).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return false;
            }

            return !IsCancelled();
        }

        /// <summary>
        /// In OpenedOrExisting mode, a BLE board that was connected before the pass is also
        /// disconnected; otherwise only a link this pass opened is released.
        /// </summary>
        private bool ShouldReleaseBle() =>
            _bleRelease == WifiBoardBleRelease.OpenedOrExisting
                ? _openedBle || _deviceManager.IsBleBoardConnected
                : _openedBle;

        private List<string> SnapshotUsbPaths()
        {
            var list = new List<string>();
            foreach (var device in _deviceManager.GetConnectedDeviceList())
            {
                // Keeps connected devices with a path that is not recognised as a WiFi or BLE
                // device path; what remains is queried over USB.
                if (!device.IsConnected || string.IsNullOrEmpty(device.DevicePath))
                    continue;
                if (WifiDeviceManager.IsWifiDevicePath(device.DevicePath))
                    continue;
                if (BleXsGattConstants.IsBleDevicePath(device.DevicePath))
                    continue;
                list.Add(device.DevicePath);
            }

            return list;
        }

        private async Task<List<WifiMdnsEndpoint>> ScanLanAsync()
        {
            try
            {
                // Browses for five seconds; cancellation yields an empty list, but other
                // exceptions propagate to ExecuteAsync.
                return (await _deviceManager
                    .BrowseWifiBoardsAsync(TimeSpan.FromSeconds(5), false, _cancellationToken, true)
                    .ConfigureAwait(false)).ToList();
            }
            catch (OperationCanceledException)
            {
                return [];
            }
        }

        private List<WifiLinkReport> ReadUsbLinks(List<string> usbPaths)
        {
            var list = new List<WifiLinkReport>(usbPaths.Count);
            // Produces one report per path, in path order, unless cancellation stops the loop
            // early and leaves fewer reports.
            foreach (var path in usbPaths)
            {
                if (IsCancelled())
                    break;
                try
                {
                    var (ok, status) = _deviceManager.QueryWifiBoardStatus(path);
                    list.Add(ok
                        ? LinkFromStatus(status, NameForIp(status.IpAddress))
                        : LinkMiss());
                }
                catch
                {
                    list.Add(LinkMiss());
                }
            }

            return list;
        }

        private WifiLinkReport LinkFromStatus(WifiBoardStatus status, string? name)
        {
            // An address that does not parse as IPv4 is stored as null, so it cannot be used to
            // match cards.
            var ip = WifiFdTouchClient.TryParseIpv4(status.IpAddress, out var parsed) ? parsed : null;
            var ssid = string.IsNullOrWhiteSpace(status.Ssid) ? null : status.Ssid.Trim();
            // An RSSI of exactly 0 is treated as unknown; a status with -55 keeps -55, while 0
            // becomes null so later sources can fill it.
            int? rssi = status.RssiDbm != 0 ? status.RssiDbm : null;
            return new WifiLinkReport
            {
                Asked = true,
                GotAnswer = true,
                Connected = status.Connected,
                Ssid = ssid,
                Ip = ip,
                MdnsUp = status.MdnsUp,
                Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
                RssiDbm = rssi,
            };
        }

        private static WifiLinkReport LinkMiss(string? name = null) =>
            new()
            {
                Asked = true,
                Name = string.IsNullOrWhiteSpace(name) ? null : name.Trim(),
            };

        private string? NameForIp(string ipText)
        {
            // Looks in the known endpoints first and then in the last LAN browse results; the name
            // is returned only if it normalises as a board instance name.
            var endpoint = FindEndpoint(ipText, _known);
            return endpoint != null ? WifiDeviceManager.NormalizeBoardInstanceName(endpoint.InstanceName) : null;
        }

        private string? AliasForIp(string ipText, IEnumerable<WifiMdnsEndpoint>? preferred)
        {
            // Search order is the preferred list, then the last LAN browse results, then the known
            // endpoints.
            var endpoint = FindEndpoint(ipText, preferred) ?? FindByHost(_known, ParseIp(ipText));
            if (endpoint == null || string.IsNullOrWhiteSpace(endpoint.Alias))
                return null;
            var value = endpoint.Alias.Trim();
            // An alias that is the unnamed placeholder, or that itself normalises as a board
            // instance name, is rejected so it cannot stand in for a real alias.
            if (IsUnnamed(value) || WifiDeviceManager.NormalizeBoardInstanceName(value) != null)
                return null;
            return value;
        }

        private static WifiMdnsEndpoint? FindEndpoint(string? ipText, IEnumerable<WifiMdnsEndpoint>? list)
        {
            var ip = ParseIp(ipText);
            return ip == null
                ? null
                : FindByHost(list, ip) ?? FindByHost(WifiMdnsBrowser.LastLanBoards, ip);
        }

        private static string? ParseIp(string? ipText) =>
            WifiFdTouchClient.TryParseIpv4(ipText, out var ip) ? ip : null;

        private async Task<List<WifiLinkReport>> QueryOverBleAsync()
        {
            // A BLE board connected before the pass is disconnected first so the pairing scan
            // starts from a clean state.
            if (_deviceManager.IsBleBoardConnected)
                await ReleaseBleAsync().ConfigureAwait(false);

            var boards = new List<WifiLinkReport>();
            var nearby = new List<BlePairingDeviceItem>();
            var opened = false;
            try
            {
                // If the scan cannot be started, the method returns no BLE reports and does not
                // call EndBlePairingUi.
                opened = _deviceManager.StartBlePairingScan(static () => { });
                if (!opened || IsCancelled())
                    return boards;

                nearby = await CollectNearbyBleAsync(TimeSpan.FromMilliseconds(2500)).ConfigureAwait(false);
                // The scan is stopped before connecting to boards; a failure to stop is ignored.
                try { _deviceManager.StopBlePairingScan(); }
                catch { }

                var asked = 0;
                foreach (var item in nearby)
                {
                    // At most four nearby devices are queried, in snapshot order; each can take up
                    // to the 8000 ms connect wait plus the status attempts.
                    if (IsCancelled() || asked >= 4)
                        break;
                    asked++;
                    boards.Add(await AskOneBleAsync(item).ConfigureAwait(false));
                }
            }
            finally
            {
                // The pairing UI is ended only when the scan actually started, including on
                // cancellation or exceptions.
                if (opened)
                    _deviceManager.EndBlePairingUi();
            }

            return boards;
        }

        private async Task<List<BlePairingDeviceItem>> CollectNearbyBleAsync(TimeSpan wait)
        {
            var deadline = Environment.TickCount64 + (long)wait.TotalMilliseconds;
            var found = new List<BlePairingDeviceItem>();
            // Polls the nearby list every 200 ms and keeps only the newest snapshot; with 2500 ms
            // that is about twelve polls before the deadline.
            while (Environment.TickCount64 < deadline)
            {
                if (IsCancelled())
                    break;
                found = SnapshotNearbyBle();
                if (!await PauseAsync(200).ConfigureAwait(false))
                    break;
            }

            // If the last poll was empty, for example after an early cancellation, one more
            // snapshot is taken so devices seen at the very end are not lost.
            return found.Count > 0 ? found : SnapshotNearbyBle();
        }

        private List<BlePairingDeviceItem> SnapshotNearbyBle()
        {
            var list = new List<BlePairingDeviceItem>();
            foreach (var item in _deviceManager.GetBlePairingNearbySnapshot())
            {
                // Devices with address 0 are skipped, and duplicates by address keep their first
                // occurrence.
                if (item.BluetoothAddress != 0 &&
                    !list.Exists(existing => existing.BluetoothAddress == item.BluetoothAddress))
                    list.Add(item);
            }

            return list;
        }

        private async Task<WifiLinkReport> AskOneBleAsync(BlePairingDeviceItem item)
        {
            var connected = _deviceManager.TryGetConnectedXsBoard();
            // A board already connected at this address is reused and not disconnected afterwards;
            // only connections made here are torn down in the finally block.
            var already = connected != null
                && connected.BluetoothAddress == item.BluetoothAddress
                && _deviceManager.IsBleBoardConnected;

            if (!already)
            {
                _openedBle = true;
                var (ok, _) = await _deviceManager
                    .ConnectXsBoardAsync(item.BluetoothAddress)
                    .ConfigureAwait(false);
                if (ok)
                    ok = await WaitBleConnectedAsync(item.BluetoothAddress, 8000).ConfigureAwait(false);
                if (!ok)
                    return LinkMiss(item.Name);
            }

            try
            {
                WifiLinkReport? lastOk = null;
                for (var attempt = 0; attempt < RefreshPingAttempts; attempt++)
                {
                    if (IsCancelled())
                        break;

                    try
                    {
                        var (ok, status) = _deviceManager.QueryWifiBoardStatus(preferUsb: false);
                        var name = PreferName(item.Name, NameForIp(status.IpAddress));
                        if (ok)
                        {
                            // An answer that shows a WiFi connection or an SSID ends the loop at
                            // once; weaker answers are kept in lastOk in case no better one
                            // arrives.
                            if (status.Connected || !string.IsNullOrWhiteSpace(status.Ssid))
                                return LinkFromStatus(status, name);
                            lastOk = LinkFromStatus(status, name);
                        }
                    }
                    catch
                    {
                    }

                    // Pauses only between attempts, so three attempts cost at most two 400 ms
                    // pauses; cancellation during a pause ends the loop.
                    if (attempt < RefreshPingAttempts - 1 && !await PauseAsync(400).ConfigureAwait(false))
                        break;
                }

                // Result order is the first strong answer, then the last weak answer, then a miss
                // carrying the BLE device name.
                return lastOk ?? LinkMiss(item.Name);
            }
            finally
            {
                if (!already)
                {
                    try { await _deviceManager.DisconnectXsBoardAsync().ConfigureAwait(false); }
                    catch { }
                }
            }
        }

        private async Task<bool> WaitBleConnectedAsync(ulong address, int timeoutMs)
        {
            var deadline = Environment.TickCount64 + timeoutMs;
            // Succeeds only when the connected board has this exact address and the BLE link
            // reports connected; polling runs every 250 ms until the deadline.
            while (Environment.TickCount64 < deadline)
            {
                if (IsCancelled())
                    return false;

                var connected = _deviceManager.TryGetConnectedXsBoard();
                if (connected != null
                    && connected.BluetoothAddress == address
                    && _deviceManager.IsBleBoardConnected)
                {
                    return true;
                }

                if (!await PauseAsync(250).ConfigureAwait(false))
                    return false;
            }

            return false;
        }

        private async Task ReleaseBleAsync()
        {
            // After the disconnect call, the method waits up to 2000 ms, checking every 100 ms,
            // until neither a BLE link nor a connected board remains; on timeout it returns
            // without error.
            try { await _deviceManager.DisconnectXsBoardAsync().ConfigureAwait(false); }
            catch { }

            var deadline = Environment.TickCount64 + 2000;
            while (Environment.TickCount64 < deadline)
            {
                if (IsCancelled())
                    return;
                if (!_deviceManager.IsBleBoardConnected && _deviceManager.TryGetConnectedXsBoard() == null)
                    return;
                if (!await PauseAsync(100).ConfigureAwait(false))
                    return;
            }
        }

        /// <summary>
        /// Returns the first argument that is neither blank nor the unnamed placeholder, trimmed;
        /// if both fail, the result is null.
        /// </summary>
        private static string? PreferName(string? preferred, string? fallback = null) =>
            !string.IsNullOrWhiteSpace(preferred) && !IsUnnamed(preferred)
                ? preferred.Trim()
                : !string.IsNullOrWhiteSpace(fallback) && !IsUnnamed(fallback)
                    ? fallback.Trim()
                    : null;

        /// <summary>
        /// Comparison is exact and ordinal, so the placeholder text that FinishCard writes as a
        /// title is recognised as unnamed in later passes.
        /// </summary>
        private static bool IsUnnamed(string? title) =>
            string.IsNullOrWhiteSpace(title)
            || string.Equals(title, Localizer.GetString("wifi.diagnose.board_unnamed"), StringComparison.Ordinal);

        private List<WifiBoardFact> MergeBoards(
            List<WifiLinkReport> usb,
            List<WifiLinkReport> ble,
            List<WifiMdnsEndpoint> scanned,
            List<WifiDeviceManager.LiveWifiBoard> live)
        {
            var cards = new List<WifiBoardFact>();

            // Channels attach in a fixed order, USB, then BLE, then scan, then live, so earlier
            // channels decide which card later reports join and whose values the ??= fields keep.
            foreach (var link in usb)
                Attach(cards, link, (card, value) => card.Usb = value);
            foreach (var link in ble)
                Attach(cards, link, (card, value) => card.Ble = value);

            foreach (var endpoint in scanned)
            {
                if (!WifiFdTouchClient.TryParseIpv4(endpoint.Host, out var ip))
                    continue;
                var name = WifiDeviceManager.NormalizeBoardInstanceName(endpoint.InstanceName);
                var alias = string.IsNullOrWhiteSpace(endpoint.Alias) ? null : endpoint.Alias.Trim();
                if (alias != null && (IsUnnamed(alias) || WifiDeviceManager.NormalizeBoardInstanceName(alias) != null))
                    alias = null;
                // A scanned board joins the card with the same IP or normalised name; otherwise it
                // gets a new card.
                var card = FindCard(cards, ip, name)
                           ?? AddCard(cards);
                // Being found by the mDNS browse counts as connected with mDNS up, whatever the
                // board reported over other channels.
                card.Scan = new WifiLinkReport
                {
                    Asked = true,
                    GotAnswer = true,
                    Connected = true,
                    Ip = ip,
                    Name = name,
                    MdnsUp = true,
                    RssiDbm = endpoint.RssiDbm,
                };
                if (endpoint.Port > 0)
                    card.Port = endpoint.Port;
                if (alias != null)
                    card.Alias ??= alias;
                if (name != null)
                    card.InstanceName ??= name;
                // ??= keeps the first source's RSSI, so a USB or BLE reading already on the card
                // wins over the scan value.
                card.RssiDbm ??= endpoint.RssiDbm;
            }

            foreach (var session in live)
                AttachLive(cards, session);

            // Cards are merged first, so aliases and the miss folding below see the combined IPs
            // and names.
            FoldSameBoards(cards);
            ApplyAliases(cards, scanned);
            FoldMisses(cards, card => card.Usb, (card, link) => card.Usb = link);
            FoldMisses(cards, card => card.Ble, (card, link) => card.Ble = link);

            foreach (var card in cards)
                FinishCard(card);

            return cards;
        }

        private static void Attach(List<WifiBoardFact> cards, WifiLinkReport link, Action<WifiBoardFact, WifiLinkReport> set)
        {
            // A report with no IP and no normalisable name never matches, so every such miss
            // becomes its own card.
            var card = FindCard(cards, link.Ip, link.Name) ?? AddCard(cards);
            set(card, link);
            var name = WifiDeviceManager.NormalizeBoardInstanceName(link.Name);
            if (name != null)
                card.InstanceName ??= name;
            card.RssiDbm ??= link.RssiDbm;
        }

        private static void FoldSameBoards(List<WifiBoardFact> cards)
        {
            for (var index = 0; index < cards.Count; index++)
            {
                // Runs backwards so that RemoveAt does not shift the indices still to be visited,
                // and the card at index keeps absorbing later duplicates.
                for (var other = cards.Count - 1; other > index; other--)
                {
                    if (!SameBoard(cards[index], cards[other]))
                        continue;
                    Absorb(cards[index], cards[other]);
                    cards.RemoveAt(other);
                }
            }
        }

        private static bool SameBoard(WifiBoardFact a, WifiBoardFact b)
        {
            // Two cards are the same board if they share any IP or any board name, compared
            // case-insensitively.
            foreach (var ip in a.KnownIps())
            {
                if (b.KnownIps().Any(other => other.Equals(ip, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }

            foreach (var name in a.BoardNames())
            {
                if (b.BoardNames().Any(other => other.Equals(name, StringComparison.OrdinalIgnoreCase)))
                    return true;
            }

            return false;
        }

        private static void Absorb(WifiBoardFact into, WifiBoardFact extra)
        {
            // The surviving card keeps its own values and only fills gaps from the absorbed one;
            // answered reports replace unanswered ones.
            into.Usb = PreferAnswer(into.Usb, extra.Usb);
            into.Ble = PreferAnswer(into.Ble, extra.Ble);
            into.Scan ??= extra.Scan;
            into.Tcp = PreferAnswer(into.Tcp, extra.Tcp);
            if (string.IsNullOrWhiteSpace(into.Alias))
                into.Alias = extra.Alias;
            // A normalised name is preferred over a raw one; raw names are kept only when neither
            // side normalises.
            into.InstanceName =
                WifiDeviceManager.NormalizeBoardInstanceName(into.InstanceName)
                ?? WifiDeviceManager.NormalizeBoardInstanceName(extra.InstanceName)
                ?? into.InstanceName ?? extra.InstanceName;
            into.RssiDbm ??= extra.RssiDbm;
            if (into.Port <= 0)
                into.Port = extra.Port;
        }

        /// <summary>Первый успешный отчёт важнее пустой заглушки на том же адресе.</summary>
        private static WifiLinkReport? PreferAnswer(WifiLinkReport? current, WifiLinkReport? extra)
        {
            // Example: current is a USB miss and extra is a USB answer, so extra is kept; if both
            // answered, current is kept.
            if (current == null)
                return extra;
            if (extra == null || current.GotAnswer)
                return current;
            return extra.GotAnswer ? extra : current;
        }

        private void ApplyAliases(List<WifiBoardFact> cards, List<WifiMdnsEndpoint> scanned)
        {
            foreach (var card in cards)
            {
                // Cards that already have an alias keep it; otherwise the first IP that yields a
                // valid alias wins.
                if (!string.IsNullOrWhiteSpace(card.Alias))
                    continue;
                foreach (var ip in card.KnownIps())
                {
                    var alias = AliasForIp(ip, scanned);
                    if (alias == null)
                        continue;
                    card.Alias = alias;
                    break;
                }
            }
        }

        /// <summary>Единственную пустую заглушку переносим на единственную карточку без такого канала.</summary>
        private static void FoldMisses(
            List<WifiBoardFact> cards,
            Func<WifiBoardFact, WifiLinkReport?> read,
            Action<WifiBoardFact, WifiLinkReport> set)
        {
            var emptyCards = new List<WifiBoardFact>();
            foreach (var card in cards)
            {
                var value = read(card);
                // A qualifying card holds only a miss on this channel, with no IP or name, and no
                // other channel apart from a possible Tcp report.
                if (value != null
                    && !value.GotAnswer
                    && string.IsNullOrWhiteSpace(value.Ip)
                    && string.IsNullOrWhiteSpace(value.Name)
                    && ((ReferenceEquals(card.Usb, value) && card.Ble == null && card.Scan == null)
                        || (ReferenceEquals(card.Ble, value) && card.Usb == null && card.Scan == null)))
                    emptyCards.Add(card);
            }

            var named = cards.Where(card => !emptyCards.Contains(card) && read(card) == null).ToList();
            // Folding happens only when the match is unambiguous. Example: one USB board fails to
            // answer and one LAN-found card has no USB report, so the miss moves onto that card;
            // with two misses or two candidate cards nothing changes.
            if (emptyCards.Count != 1 || named.Count != 1)
                return;

            set(named[0], read(emptyCards[0])!);
            cards.Remove(emptyCards[0]);
        }

        private static WifiBoardFact AddCard(List<WifiBoardFact> cards)
        {
            var card = new WifiBoardFact();
            cards.Add(card);
            return card;
        }

        private static WifiBoardFact? FindCard(List<WifiBoardFact> cards, string? ip, string? name)
        {
            var hasIp = !string.IsNullOrWhiteSpace(ip);
            var board = WifiDeviceManager.NormalizeBoardInstanceName(name);
            // Returns null when there is nothing to match on, so callers always create a new card
            // in that case.
            if (!hasIp && board == null)
                return null;
            foreach (var card in cards)
            {
                // Cards are checked in list order, and for each card an IP match is tested before
                // a name match; the first card that matches either way is returned.
                if (hasIp && card.KnownIps().Any(item => item.Equals(ip, StringComparison.OrdinalIgnoreCase)))
                    return card;
                if (board != null && card.BoardNames().Any(item => item.Equals(board, StringComparison.OrdinalIgnoreCase)))
                    return card;
            }

            return null;
        }

        private void AttachLive(List<WifiBoardFact> cards, WifiDeviceManager.LiveWifiBoard session)
        {
            var ip = session.Host;
            // An IPv4 address reported in the session's status takes precedence over the host the
            // session was opened with.
            if (session.StatusOk && WifiFdTouchClient.TryParseIpv4(session.Status.IpAddress, out var reported))
                ip = reported;

            var name = WifiDeviceManager.NormalizeBoardInstanceName(session.InstanceName);
            var alias = string.IsNullOrWhiteSpace(session.Alias) ? null : session.Alias.Trim();
            if (alias != null && (IsUnnamed(alias) || WifiDeviceManager.NormalizeBoardInstanceName(alias) != null))
                alias = null;

            var card = FindCard(cards, ip, name) ?? AddCard(cards);
            var rssi = session.StatusOk && session.Status.RssiDbm != 0
                ? session.Status.RssiDbm
                : session.RssiDbm;
            card.Tcp = new WifiLinkReport
            {
                Asked = true,
                GotAnswer = session.StatusOk,
                Connected = !session.StatusOk || session.Status.Connected,
                Ssid = session.StatusOk && !string.IsNullOrWhiteSpace(session.Status.Ssid)
                    ? session.Status.Ssid.Trim()
                    : null,
                Ip = ip,
                MdnsUp = session.StatusOk ? session.Status.MdnsUp : null,
                Name = name,
                RssiDbm = rssi,
            };
            if (session.Port > 0)
                card.Port = session.Port;
            if (alias != null)
                card.Alias ??= alias;
            if (name != null)
                card.InstanceName ??= name;
            card.RssiDbm ??= rssi;
        }

        private static void FinishCard(WifiBoardFact card)
        {
            // Title order is the card's instance name, then the BLE, USB and TCP link names, then
            // the alias, and finally the localised unnamed placeholder.
            var title = PreferName(WifiDeviceManager.NormalizeBoardInstanceName(card.InstanceName))
                        ?? PreferName(
                            WifiDeviceManager.NormalizeBoardInstanceName(card.Ble?.Name),
                            PreferName(WifiDeviceManager.NormalizeBoardInstanceName(card.Usb?.Name),
                                WifiDeviceManager.NormalizeBoardInstanceName(card.Tcp?.Name)));
            card.Title = title ?? PreferName(card.Alias) ?? Localizer.GetString("wifi.diagnose.board_unnamed");
            card.Ssid = card.Usb?.Ssid ?? card.Ble?.Ssid ?? card.Tcp?.Ssid;
            // IP order is the scan, a connected USB report, a connected BLE report, the live
            // session, then any USB or BLE IP even if not connected.
            card.Ip = card.Scan?.Ip
                      ?? (card.Usb?.Connected == true ? card.Usb.Ip : null)
                      ?? (card.Ble?.Connected == true ? card.Ble.Ip : null)
                      ?? card.Tcp?.Ip ?? card.Usb?.Ip ?? card.Ble?.Ip;
            // A card found by the LAN browse is always connected and queried, even if USB or BLE
            // reported no WiFi connection.
            card.Connected = card.Usb?.Connected == true
                             || card.Ble?.Connected == true
                             || card.Scan != null
                             || card.Tcp?.Connected == true;
            card.Queried = card.Usb?.GotAnswer == true
                           || card.Ble?.GotAnswer == true
                           || card.Scan != null
                           || card.Tcp?.GotAnswer == true;
            // mDNS is reported up whenever the browse found the board; otherwise the first
            // non-null value from USB, BLE or TCP is used.
            card.MdnsUp = card.Scan != null
                ? true
                : card.Usb?.MdnsUp ?? card.Ble?.MdnsUp ?? card.Tcp?.MdnsUp;
            card.RssiDbm ??= card.Scan?.RssiDbm ?? card.Usb?.RssiDbm ?? card.Ble?.RssiDbm ?? card.Tcp?.RssiDbm;
            if (card.Port <= 0)
                card.Port = WifiFdTouchClient.DefaultPort;
        }

        private static WifiMdnsEndpoint? FindByHost(IEnumerable<WifiMdnsEndpoint>? list, string? ip)
        {
            if (string.IsNullOrWhiteSpace(ip))
                return null;
            // Host matching is ordinal and case-insensitive, and the first matching endpoint wins.
            foreach (var endpoint in list!)
            {
                if (endpoint.Host.Equals(ip, StringComparison.OrdinalIgnoreCase))
                    return endpoint;
            }

            return null;
        }

        private async Task ProbeAsync(WifiBoardFact board)
        {
            // Only connected cards with an IP are pinged; cards without either keep their PingOk
            // value.
            if (!board.Connected || string.IsNullOrWhiteSpace(board.Ip) || IsCancelled())
                return;
            try
            {
                // Each ping uses RefreshPingAttempts attempts; on cancellation the exception is
                // caught and PingOk keeps its previous value.
                board.PingOk = await WifiMdnsBrowser.IsIpv4ReachableAsync(
                    board.Ip,
                    _cancellationToken,
                    attempts: RefreshPingAttempts).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                // отмена — без попытки
            }
        }
    }
}
