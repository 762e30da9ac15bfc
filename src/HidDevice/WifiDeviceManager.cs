/*
 * Manages touch boards reached over TCP on the LAN. Sessions are keyed by IPv4 host in one
 * dictionary that holds both live sessions (with a connected client) and client-less "ghost"
 * sessions that serve as reconnect targets. ConnectAsync links a client and binds it into a
 * session with a provisional cached HidDeviceInfo. A background verify then queries descriptor,
 * collaborative info and link ping to fill that cache, mark the path verified and decide whether
 * the board duplicates a USB device. Disconnects turn sessions into ghosts and schedule delayed
 * reconnects, gated by user-stopped hosts or names and a short failed-host backoff; LAN endpoint
 * events, ScanNow and saved board names also feed that path. Session fields are touched under
 * _lock, flags and tick stamps use Interlocked or Volatile, and network calls run outside the
 * lock.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen.HidDevice {
    /// <summary>
    /// After Dispose, ConnectAsync throws ObjectDisposedException, and the scan, watch and
    /// reconnect entry points return early because they check _disposed.
    /// </summary>
    public sealed class WifiDeviceManager : IDisposable {
        public const string DevicePathPrefix = "WIFI:";
        public const int DefaultPort = 27015;
        public const string RssiNotifyReason = "WiFiRssi";
        private const int CommandTimeoutMs = 3000;
        private const int LinkPingTimeoutMs = 2000;
        /// <summary>
        /// Serves two purposes. A session that received a touch frame within this many milliseconds
        /// counts as busy, so verify and RSSI probes skip it. The value is also passed to the first
        /// client ConnectAsync attempt; the retry passes 8000 instead.
        /// </summary>
        private const int TouchBusySkipMs = 5000;
        /// <summary>
        /// Wait inside ScheduleConnect before an automatic connect is attempted.
        /// </summary>
        private const int AutoReconnectDelayMs = 1200;
        /// <summary>
        /// Once an automatic connect to a host fails, ShouldSkipFailedHost refuses that host until
        /// this many milliseconds have passed.
        /// </summary>
        private const int FailedIpRetryMs = 3000;

        private readonly IDeviceManagerContext _ctx;
        private readonly object _lock = new();
        /// <summary>
        /// Keyed by the parsed IPv4 string. Both live and ghost sessions live here, and each
        /// session's Host is kept equal to its key; MoveGhost re-keys an entry when its Host
        /// changes.
        /// </summary>
        private readonly Dictionary<string, WifiSession> _sessions = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// MarkStopped fills this set on user disconnect and on Dispose. Only a user-initiated
        /// ConnectAsync removes entries again. Automatic paths consult it through IsStopped.
        /// </summary>
        private readonly HashSet<string> _userStoppedHosts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// The same as the stopped-host set, but holding normalized "Jaltavel-" instance names, so
        /// a board stays stopped even if it comes back on a new IP.
        /// </summary>
        private readonly HashSet<string> _userStoppedNames = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Maps each host to the Environment.TickCount64 value of its last failed automatic
        /// connect. NoteConnectOutcome writes it and ShouldSkipFailedHost reads it.
        /// </summary>
        private readonly Dictionary<string, long> _failedHosts = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Holds "name|host" keys of saved-address probes that are in flight, so concurrent
        /// triggers for the same board start only one probe.
        /// </summary>
        private readonly HashSet<string> _savedConnectKeys = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// A 0/1 flag switched with Interlocked, so OnLanEndpointReady is attached to EndpointReady
        /// at most once. Dispose swaps it back to 0 and detaches the handler.
        /// </summary>
        private int _lanWatchHooked;
        private bool _disposed;
        /// <summary>
        /// Returns the trimmed name only when it starts with "Jaltavel-" (case-insensitive). Blank
        /// names, "USB" and any other name give null. For example " Jaltavel-ab12 " gives
        /// "Jaltavel-ab12", and "Kitchen" gives null.
        /// </summary>
        internal static string? NormalizeBoardInstanceName(string? name) {
            if (string.IsNullOrWhiteSpace(name)) {
                return null;
            }
            string trimmed = name.Trim();
            if (trimmed.Equals("USB", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            if (!trimmed.StartsWith("Jaltavel-", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            return trimmed;
        }

        // Only portal-customized boards show their own name; a default "Jaltavel-xxxxxxx"
        // name yields no alias.
        internal static string? TryWifiDisplayAlias(string? productName) {
            // Acts as the complement of NormalizeBoardInstanceName: "Kitchen" gives "Kitchen",
            // while "Jaltavel-ab12", "USB" and blank give null. This is what lets a cached product
            // name be told apart from the default instance name.
            if (string.IsNullOrWhiteSpace(productName)) {
                return null;
            }
            string trimmed = productName.Trim();
            if (trimmed.Equals("USB", StringComparison.OrdinalIgnoreCase)) {
                return null;
            }
            if (NormalizeBoardInstanceName(trimmed) != null) {
                return null;
            }
            return trimmed;
        }

        internal WifiDeviceManager(IDeviceManagerContext context) {
            // A null context is rejected here, so every later _ctx call can assume a value.
            _ctx = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Only checks the prefix; TryHostFromPath does the full host and port parse.
        /// </summary>
        public static bool IsWifiDevicePath(string? devicePath) {
            return !string.IsNullOrEmpty(devicePath)
                && devicePath!.StartsWith(DevicePathPrefix, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// True as soon as any session, whichever board it is, has a connected client.
        /// </summary>
        public bool IsConnected {
            get {
                lock (_lock) {
                    foreach (WifiSession s in _sessions.Values) {
                        if (s.Client?.IsConnected ?? false) {
                            return true;
                        }
                    }
                    return false;
                }
            }
        }

        internal int LiveCount {
            get {
                lock (_lock) {
                    return CountLiveUnlocked();
                }
            }
        }

        /// <summary>
        /// Returns the host only when exactly one session is live. With zero or with two or more
        /// live sessions it returns null, so callers never get an arbitrary pick.
        /// </summary>
        internal string? ConnectedHost() {
            lock (_lock) {
                string? only = null;
                foreach (WifiSession s in _sessions.Values) {
                    if (s.Client?.IsConnected != true) {
                        continue;
                    }
                    if (only != null) {
                        return null;
                    }
                    only = s.Host;
                }
                return only;
            }
        }

        /// <summary>
        /// Skips live sessions whose Host is empty. Order follows dictionary enumeration, not
        /// device index.
        /// </summary>
        internal IReadOnlyList<string> ConnectedHosts() {
            lock (_lock) {
                var list = new List<string>();
                foreach (WifiSession s in _sessions.Values) {
                    if ((s.Client?.IsConnected ?? false) && !string.IsNullOrEmpty(s.Host)) {
                        list.Add(s.Host);
                    }
                }
                return list;
            }
        }

        // Is this exact board (host) leased and live?
        internal bool IsConnectedHost(string host) {
            // The host is parsed first so the lookup uses the same IPv4 key that _sessions stores;
            // an unparsable host returns false.
            if (!WifiFdTouchClient.TryParseIpv4(host, out string ipv4)) {
                return false;
            }
            lock (_lock) {
                if (_sessions.TryGetValue(ipv4, out WifiSession? s)) {
                    WifiFdTouchClient? c = s.Client;
                    return c?.IsConnected ?? false;
                }
                return false;
            }
        }

        /// <summary>
        /// Returns 0 when no session is live, when more than one is live, or when the single live
        /// session has no cached checksum yet.
        /// </summary>
        internal ushort SessionBoardChecksum() {
            lock (_lock) {
                ushort found = 0;
                bool any = false;
                foreach (WifiSession s in _sessions.Values) {
                    if (s.Client?.IsConnected != true) {
                        continue;
                    }
                    if (any) {
                        return 0;
                    }
                    any = true;
                    found = s.Cached?.Checksum ?? 0;
                }
                return found;
            }
        }

        // Identity (board checksum, host) of the live board behind this path.
        internal bool TryGetSessionIdentity(string? path, out ushort checksum, out string host) {
            checksum = 0;
            host = null!;
            // FindLiveByPath takes and releases the lock, so the fields are read again under the
            // lock below. The result can be true while the checksum is still 0 if verify has not
            // filled the cache yet.
            WifiSession? s = FindLiveByPath(path);
            if (s == null) {
                return false;
            }
            lock (_lock) {
                checksum = s.Cached?.Checksum ?? 0;
                host = s.Host;
            }
            return true;
        }

        /// <summary>
        /// Follows the same single-live rule as ConnectedHost, but live sessions with an empty Path
        /// are ignored rather than counted.
        /// </summary>
        public string? ConnectedPath {
            get {
                lock (_lock) {
                    string? only = null;
                    foreach (WifiSession s in _sessions.Values) {
                        if (s.Client?.IsConnected != true || string.IsNullOrEmpty(s.Path)) {
                            continue;
                        }
                        if (only != null) {
                            return null;
                        }
                        only = s.Path;
                    }
                    return only;
                }
            }
        }

        internal List<(string Path, int DeviceIndex)> GetTouchSessions() {
            var list = new List<(string Path, int DeviceIndex)>();
            lock (_lock) {
                foreach (WifiSession s in _sessions.Values) {
                    // Only live sessions that hold an allocated index (>= 0) and a path are
                    // listed, since touch routing needs both.
                    if (s.Client?.IsConnected != true || s.DeviceIndex < 0 || string.IsNullOrEmpty(s.Path)) {
                        continue;
                    }
                    list.Add((s.Path, s.DeviceIndex));
                }
            }
            return list;
        }

        internal byte[]? SendFdCommand(byte[] command, int timeoutMs = CommandTimeoutMs) {
            // A command without a path is only sent when exactly one board is live; with several,
            // the target would be ambiguous, so null is returned.
            List<WifiSession> snapshot = CopyLive();
            if (snapshot.Count != 1) {
                return null;
            }
            return SendOn(snapshot[0], command, timeoutMs);
        }

        internal byte[]? SendFdCommand(string? path, byte[] command, int timeoutMs = CommandTimeoutMs) {
            WifiSession? session = FindLiveByPath(path);
            return session == null ? null : SendOn(session, command, timeoutMs);
        }

        // Fan a command out to EVERY live board in parallel and report whether any ack was accepted.
        internal bool SendFdToEveryLive(byte[] command, int timeoutMs, Func<byte[]?, bool> accepted) {
            // Each send runs on the parallel loop, so the accepted callback can run concurrently
            // from several threads. A failed or timed-out send passes null to it. The result is
            // true if any board's reply was accepted.
            List<WifiSession> snapshot = CopyLive();
            if (snapshot.Count == 0) {
                return false;
            }
            int any = 0;
            Parallel.ForEach(snapshot, session => {
                byte[]? response = SendOn(session, command, timeoutMs);
                if (accepted(response)) {
                    // Any thread may set the shared flag, and it is only ever set to 1, so the
                    // Interlocked write is enough without a lock.
                    Interlocked.Exchange(ref any, 1);
                }
            });
            return any != 0;
        }

        internal void ApplyDisplayAlias(string? alias, bool notify = true) {
            // Applies only when a single board is live, for the same ambiguity reason as
            // SendFdCommand.
            List<WifiSession> snapshot = CopyLive();
            if (snapshot.Count != 1) {
                return;
            }
            ApplyDisplayAlias(snapshot[0], alias, notify);
        }

        internal void ApplyDisplayAlias(string? path, string? alias, bool notify = true) {
            WifiSession? session = FindLiveByPath(path);
            if (session == null) {
                return;
            }
            ApplyDisplayAlias(session, alias, notify);
        }

        // D4 reply is authoritative: observation results for this board checksum win.
        internal bool TryApplyMatchingAlias(ushort factChecksum, string? factIp, string? alias, bool aliasKnown, bool notify = false) {
            // Only acts on a reply that carried an alias, and MatchLive picks the session by
            // checksum first and by IP second. A blank alias clears a rename only when both
            // checksums are nonzero. With both nonzero, MatchLive returns a session only on equal
            // checksums, so this flag marks a checksum match rather than an IP adoption; IP-only
            // matches ignore a blank alias.
            if (!aliasKnown) {
                return false;
            }
            WifiSession? session = MatchLive(factChecksum, factIp);
            if (session == null) {
                return false;
            }
            ushort csum;
            lock (_lock) {
                csum = session.Cached?.Checksum ?? 0;
            }
            bool checksumMatched = factChecksum != 0 && csum != 0;
            if (string.IsNullOrWhiteSpace(alias) && !checksumMatched) {
                return false;
            }
            ApplyDisplayAlias(session, alias, notify);
            return true;
        }

        /// <summary>
        /// Returns whether a D4 alias reply has been recorded for the single live board. When it
        /// has, alias may still be null, meaning the board reported no rename.
        /// </summary>
        internal bool TryGetBoardAlias(out string? alias) {
            alias = null;
            List<WifiSession> snapshot = CopyLive();
            if (snapshot.Count != 1) {
                return false;
            }
            return TryGetBoardAlias(snapshot[0], out alias);
        }

        internal bool TryGetBoardAlias(string? path, out string? alias) {
            alias = null;
            WifiSession? session = FindLiveByPath(path);
            return session != null && TryGetBoardAlias(session, out alias);
        }

        /// <summary>
        /// Returns false for live sessions whose instance name is not a "Jaltavel-" name, because
        /// normalization yields null for those.
        /// </summary>
        internal bool TryGetInstanceName(string? path, out string name) {
            name = null!;
            WifiSession? session = FindLiveByPath(path);
            if (session == null) {
                return false;
            }
            lock (_lock) {
                name = NormalizeBoardInstanceName(session.InstanceName)!;
            }
            return !string.IsNullOrWhiteSpace(name);
        }

        /// <summary>
        /// Names that do not normalize are left out, so the list can be shorter than the live
        /// session count.
        /// </summary>
        internal IReadOnlyList<string> ConnectedInstanceNames() {
            lock (_lock) {
                var list = new List<string>();
                foreach (WifiSession s in _sessions.Values) {
                    if (s.Client?.IsConnected != true) {
                        continue;
                    }
                    string? normalized = NormalizeBoardInstanceName(s.InstanceName);
                    if (!string.IsNullOrWhiteSpace(normalized)) {
                        list.Add(normalized);
                    }
                }
                return list;
            }
        }

        /// <summary>
        /// Board fields are copied under the lock; then each board is queried for Wi-Fi status
        /// outside the lock, one after another with a 1500 ms timeout. A failed or throwing query
        /// still lists the board with StatusOk false and a default status.
        /// </summary>
        internal List<LiveWifiBoard> ListLiveWifiBoards() {
            List<WifiSession> snapshot = CopyLive();
            var boards = new List<LiveWifiBoard>(snapshot.Count);
            byte[] query = HidFdCommandProtocol.BuildWifiStatusQuery();
            foreach (WifiSession session in snapshot) {
                WifiFdTouchClient? client;
                string host;
                int port;
                string? instanceName;
                string? alias;
                int? rssi;
                lock (_lock) {
                    client = session.Client;
                    // The snapshot was taken under an earlier lock, so the session may have
                    // dropped since; it is checked again here.
                    if (client?.IsConnected != true) {
                        continue;
                    }
                    if (!WifiFdTouchClient.TryParseIpv4(session.Host, out host)) {
                        continue;
                    }
                    port = session.Port > 0 ? session.Port : DefaultPort;
                    instanceName = NormalizeBoardInstanceName(session.InstanceName);
                    // An alias from a D4 reply wins, even when it is null. Otherwise the custom
                    // name remembered from a previous connection is used.
                    alias = session.BoardAliasKnown ? session.BoardAlias : TryWifiDisplayAlias(session.LastDisplayAlias);
                    // Takes the cached RSSI first, falling back to the last value kept across a
                    // teardown.
                    rssi = session.Cached?.WifiRssiDbm ?? session.LastRssi;
                }

                bool statusOk = false;
                WifiBoardStatus status = default;
                try {
                    byte[]? reply = client.SendCommand(query, 1500);
                    statusOk = reply != null && HidFdCommandProtocol.TryParseWifiStatusResponse(query, reply, out status);
                } catch {
                    statusOk = false;
                }

                boards.Add(new LiveWifiBoard(host, port, instanceName, alias, rssi, statusOk, status));
            }
            return boards;
        }

        /// <summary>
        /// Sessions are refreshed one at a time in device-index order; a miss on one does not stop
        /// the others.
        /// </summary>
        internal void TryRefreshWifiSsid() {
            foreach (WifiSession session in CopyLive()) {
                TryRefreshWifiSsid(session);
            }
        }

        // Post-connect D4 probe per session; the alias is applied only when the reply names it.
        internal void CaptureAliasFromReadyProbe() {
            // Exceptions are logged per session and the loop moves on. Only a reply that says an
            // alias is known changes the stored alias.
            foreach (WifiSession session in CopyLive()) {
                WifiFdTouchClient? client = session.Client;
                if (client?.IsConnected != true) {
                    continue;
                }
                try {
                    var (_, _, _, aliasKnown, alias) = client.ProbeLinkPing(LinkPingTimeoutMs);
                    if (aliasKnown) {
                        ApplyDisplayAlias(session, alias, notify: false);
                    }
                } catch (Exception ex) {
                    WifiDebugLogger.LogException("AliasFromReady", ex);
                }
            }
        }

        public string? GetDevicePathByIndex(int deviceIndex) {
            lock (_lock) {
                foreach (WifiSession s in _sessions.Values) {
                    // Ghost sessions keep DeviceIndex -1 after teardown, and the live check also
                    // ensures a stale index does not resolve.
                    if (s.DeviceIndex != deviceIndex || s.Client?.IsConnected != true) {
                        continue;
                    }
                    return s.Path;
                }
                return null;
            }
        }

        public bool TryGetDeviceIndexByPath(string? path, out int deviceIndex) {
            deviceIndex = -1;
            WifiSession? session = FindLiveByPath(path);
            // A live session can be found by path yet have no index; that case reports false
            // rather than -1 as success.
            if (session == null || session.DeviceIndex < 0) {
                return false;
            }
            deviceIndex = session.DeviceIndex;
            return true;
        }

        public IReadOnlyList<HidDeviceInfo> GetCachedDeviceList() {
            // CopyLive sorts by device index, so the list comes out in index order. A live session
            // whose cache is null gets a placeholder entry rather than being left out.
            List<WifiSession> snapshot = CopyLive();
            var list = new List<HidDeviceInfo>(snapshot.Count);
            foreach (WifiSession session in snapshot) {
                lock (_lock) {
                    if (session.Client?.IsConnected != true || string.IsNullOrEmpty(session.Path)) {
                        continue;
                    }
                    list.Add(session.Cached ?? NewPlaceholder(session));
                }
            }
            return list;
        }

        /// <summary>
        /// connectedOtherCount shifts the on-screen numbering. With 2 other devices, the first
        /// listed board is "#3 name" and the next "#4 name". list.Count is used rather than i, so
        /// skipped sessions leave no gaps.
        /// </summary>
        public List<DeviceLayoutInfo> QueryConnectedLayouts(int connectedOtherCount) {
            List<WifiSession> snapshot = CopyLive();
            var list = new List<DeviceLayoutInfo>(snapshot.Count);
            for (int i = 0; i < snapshot.Count; i++) {
                WifiSession session = snapshot[i];
                lock (_lock) {
                    if (session.Client?.IsConnected != true || session.DeviceIndex < 0 || string.IsNullOrEmpty(session.Path)) {
                        continue;
                    }
                    bool verified = _ctx.IsVerifiedPath(session.Path);
                    bool suppress = Volatile.Read(ref session.Suppress) != 0;
                    // Collaborative data only counts for a path the context has verified and a
                    // session not suppressed as a USB duplicate; otherwise the layout gets no
                    // position.
                    WbCollaborativeInfo? collab = verified && !suppress ? session.Cached?.CollaborativeInfo : null;
                    BoardPosition pos = collab?.BoardPosition ?? BoardPosition.None;
                    // A board is reported as interactive only if it says it supports that and has
                    // a real position; an interactive board at None is listed without one.
                    bool typeC = collab?.SupportsInteractive == true && pos != BoardPosition.None;
                    string product = ProductNameUnlocked(session);
                    list.Add(new DeviceLayoutInfo {
                        DeviceIndex = session.DeviceIndex,
                        DevicePath = session.Path,
                        Position = typeC ? pos : BoardPosition.None,
                        SupportsInteractive = typeC,
                        HardwareVerified = verified && !suppress,
                        DisplayName = $"#{connectedOtherCount + list.Count + 1} {product}",
                        ProductName = product,
                        WidthMm = session.Cached?.WidthMm ?? 0,
                        HeightMm = session.Cached?.HeightMm ?? 0,
                    });
                }
            }
            return list;
        }

        /// <summary>
        /// Returns (true, device path) or (false, message). The message is empty when C3Wireless is
        /// disabled, a localized text for address or timeout failures, and "stopped" when an
        /// automatic connect hits a user stop. userInitiated false marks calls from
        /// ScheduleConnect.
        /// </summary>
        public async Task<(bool ok, string message)> ConnectAsync(
            string host, int port = DefaultPort, string? instanceName = null, int? rssiDbm = null,
            bool userInitiated = true) {
            ObjectDisposedException.ThrowIf(_disposed, this);
            if (!C3Wireless.Enabled) {
                return (false, string.Empty);
            }
            if (!WifiFdTouchClient.TryParseIpv4(host, out string ipv4)) {
                WifiDebugLogger.Log($"ConnectAsync skip unresolved host={host?.Trim() ?? "-"}");
                return (false, Localizer.GetString("wifi.list.no_address"));
            }
            WifiDebugLogger.ResetSession($"ConnectAsync host={ipv4}:{port} name={instanceName ?? "-"} seedRssi={rssiDbm?.ToString() ?? "null"}");
            instanceName = NormalizeBoardInstanceName(instanceName);
            // If the board is already live, its existing path is returned and no second client is
            // opened.
            if (IsConnectedHost(ipv4)) {
                string existingPath = PathOf(ipv4);
                if (!string.IsNullOrEmpty(existingPath)) {
                    return (true, existingPath);
                }
            }
            var client = new WifiFdTouchClient();
            bool linked;
            try {
                // An exception on the first attempt returns at once with its message; only a false
                // result leads to the retry below.
                linked = await client.ConnectAsync(ipv4, port, TouchBusySkipMs).ConfigureAwait(false);
            } catch (Exception ex) {
                WifiDebugLogger.LogException("ConnectAsync Tcp", ex);
                client.Dispose();
                return (false, ex.Message);
            }
            // The retry runs once, 400 ms later, on a fresh client with 8000 passed in place of
            // TouchBusySkipMs.
            if (!linked) {
                client.Dispose();
                await Task.Delay(400).ConfigureAwait(false);
                client = new WifiFdTouchClient();
                try {
                    linked = await client.ConnectAsync(ipv4, port, 8000).ConfigureAwait(false);
                } catch (Exception ex) {
                    WifiDebugLogger.LogException("ConnectAsync Tcp retry IP", ex);
                    client.Dispose();
                    linked = false;
                }
            }
            // After both attempts fail, the host is dropped from both LAN caches and the
            // list-changed event fires, so a stale endpoint does not keep being offered.
            if (!linked) {
                client.Dispose();
                WifiMdnsBrowser.ForgetLanBoard(instanceName, ipv4);
                WifiWindowsDnssdBrowser.ForgetHost(ipv4);
                _ctx.NotifyDeviceListChanged("WiFi connect timeout");
                return (false, Localizer.GetString("wifi.connect.timeout"));
            }
            if (!client.IsConnected) {
                client.Dispose();
                return (false, Localizer.GetString("wifi.connect.dropped"));
            }
            // A user connect lifts any earlier stop on this host or name. An automatic connect is
            // refused if the user stopped the board while the TCP link was being made.
            if (userInitiated) {
                ClearStopped(ipv4, instanceName);
            } else if (IsStopped(ipv4, instanceName)) {
                client.Dispose();
                return (false, "stopped");
            }
            string path = DevicePathPrefix + ipv4 + ":" + port.ToString();
            // A session at this host that still holds a non-negative index keeps it. A torn-down
            // ghost holds -1, so it gets a fresh index from the context.
            int deviceIndex = ExistingDeviceIndex(ipv4);
            if (deviceIndex < 0) {
                deviceIndex = _ctx.AllocateDeviceIndex();
            }
            // Stops are checked again after index allocation, since a user disconnect may have
            // landed during it.
            if (!userInitiated && IsStopped(ipv4, instanceName)) {
                client.Dispose();
                return (false, "stopped");
            }
            // BindSession takes ownership of the client; from here on it is disposed through the
            // session rather than directly.
            WifiSession session = BindSession(client, ipv4, port, path, deviceIndex, instanceName, rssiDbm);
            MeetingSetupStore.RememberBoard(instanceName);
            MeetingSetupStore.RememberBoardAddress(instanceName, ipv4, port);
            _ctx.InvalidateLayoutCache("WiFi connect");
            _ctx.NotifyDeviceListChanged("WiFi connect");
            WifiDebugLogger.Log($"session bound path={path} idx={deviceIndex} — start PostConnectVerify");
            WifiFdTouchClient bound = client;
            // Verify runs in the background with settle on, so the caller gets the path right
            // away. Transport-close exceptions are logged quietly, and other exceptions also go to
            // the crash log.
            _ = Task.Run(() => { try { RunPostConnectVerify(session, bound, path, rssiDbm); } catch (Exception ex) { if (WifiDebugLogger.IsExpectedTransportClose(ex)) { WifiDebugLogger.LogTransportClose("PostConnectVerify", ex); } else { WifiDebugLogger.LogException("PostConnectVerify", ex); CrashLogger.LogException("WifiDeviceManager.PostConnectVerify", ex); } } });
            return (true, path);
        }

        // Last known endpoint for this board name from our own sessions (any session when no name is given).
        internal WifiMdnsEndpoint? TryRememberedEndpointFor(string? instanceName)
        {
            // With no usable name, this returns the first session the dictionary enumerates, live
            // or ghost, or null when there are none.
            string? n = NormalizeBoardInstanceName(instanceName);
            lock (_lock)
            {
                if (n == null)
                {
                    foreach (WifiSession s in _sessions.Values)
                    {
                        return ToEndpointUnlocked(s);
                    }
                    return null;
                }
                foreach (WifiSession s in _sessions.Values)
                {
                    string? name = NormalizeBoardInstanceName(s.InstanceName);
                    if (name != null && name.Equals(n, StringComparison.OrdinalIgnoreCase))
                    {
                        return ToEndpointUnlocked(s);
                    }
                }
            }
            return null;
        }

        // Stored board name no longer matches what TryMatch returned — fall back to the LAN cache snapshot
        // and then the last live Host:Port we bound for that name.
        private WifiMdnsEndpoint? TryFallbackNamedEndpoint(string nameCopy)
        {
            // The LAN browser's cached boards are tried first. Only then is our own session table
            // used, and a hit there is copied with the requested name in place of the stored one.
            WifiMdnsEndpoint? lanHit = WifiMdnsBrowser.TryMatchInstance(WifiMdnsBrowser.LastLanBoards, nameCopy);
            if (lanHit != null && WifiFdTouchClient.TryParseIpv4(lanHit.Host, out _))
            {
                WifiDebugLogger.Log($"AutoMdns fallback lan-cache {lanHit.Host}:{lanHit.Port}");
                return lanHit;
            }

            WifiMdnsEndpoint? remembered = TryRememberedEndpointFor(nameCopy);
            if (remembered == null || !WifiFdTouchClient.TryParseIpv4(remembered.Host, out _))
            {
                return null;
            }
            WifiDebugLogger.Log($"AutoMdns fallback last-host {remembered.Host}:{remembered.Port}");
            return new WifiMdnsEndpoint
            {
                InstanceName = nameCopy,
                Alias = remembered.Alias,
                Host = remembered.Host,
                Port = remembered.Port,
                RssiDbm = remembered.RssiDbm,
            };
        }

        /// <summary>
        /// Looks the session up by host only, so the port part of the path does not matter here. A
        /// path that does not parse, or one with no session, completes at once.
        /// </summary>
        public Task DisconnectAsync(string? path) {
            if (!TryHostFromPath(path, out string ipv4, out _)) {
                return Task.CompletedTask;
            }
            WifiDebugLogger.Log($"DisconnectAsync (user) {ipv4}");
            WifiSession? session;
            lock (_lock) {
                _sessions.TryGetValue(ipv4, out session);
            }
            if (session == null) {
                return Task.CompletedTask;
            }
            // The host and name are marked stopped and the board is forgotten from the saved setup
            // before teardown. With remove set, no ghost is left behind, so nothing reconnects
            // until a user connect clears the stop.
            MarkStopped(session.Host, session.InstanceName);
            MeetingSetupStore.ForgetBoard(session.InstanceName);
            return TearDownSessionAsync(session, notify: true, "WiFi disconnect", remove: true);
        }

        // Probe every live session's device info (hardware-check display refresh; quick,
        // synchronous, best-effort per session).
        internal void RefreshConnectedDeviceInfo() {
            // background false runs each verify synchronously on the caller's thread, and force
            // bypasses the touch-busy defer. A verify already in flight for a session still makes
            // that session skip.
            foreach (WifiSession session in CopyLive()) {
                TryVerifyTouchInfo(session, background: false, force: true);
            }
        }

        // device index shift can flip any session's Wi-Fi-vs-USB duplicate status
        internal void RefreshUsbDuplicateSuppressFlag(bool notifyIfChanged = true) {
            // Each session is rechecked against the current USB checksums; a flip triggers a
            // notify only when notifyIfChanged is set.
            foreach (WifiSession session in CopyLive()) {
                RecomputeUsbDuplicateSuppressFlag(session, notifyIfChanged);
            }
        }

        public bool TrySetBoardPosition(string? path, BoardPosition position, int timeoutMs = CommandTimeoutMs) {
            WifiSession? session = FindLiveByPath(path);
            WifiFdTouchClient? client = session?.Client;
            if (session == null || client?.IsConnected != true) {
                return false;
            }
            // The board must accept the command first; the cached collaborative info is updated
            // only after that success.
            if (!client.SetBoardPosition(position, timeoutMs)) {
                return false;
            }
            ApplyBoardPosition(session, position);
            return true;
        }

        /// <summary>
        /// Runs three steps: verify any live session whose cache is not yet verified, schedule
        /// reconnects for ghosts that are not stopped, and look up saved board names that have no
        /// session at all.
        /// </summary>
        internal void ScanNow() {
            if (!C3Wireless.Enabled || _disposed || _ctx.IsDisposed) {
                return;
            }
            StartLanWatch();
            foreach (WifiSession s in CopyLive()) {
                TryVerifyTouchInfo(s, background: true);
            }
            foreach (WifiSession g in CopyGhosts()) {
                if (!IsStopped(g.Host, g.InstanceName)) {
                    ScheduleConnect(g, "ScanNow");
                }
            }
            foreach (string name in MeetingSetupStore.WifiBoardNames()) {
                if (!IsStopped(null, name) && !HasSessionNamed(name)) {
                    TryReconnectNamed(name, "ScanNow");
                }
            }
        }

        internal void StartLanWatch() {
            if (!C3Wireless.Enabled || _disposed || _ctx.IsDisposed) {
                return;
            }
            // EnsureStarted is called on every pass; only the event hookup is guarded to happen
            // once.
            WifiWindowsDnssdBrowser.EnsureStarted();
            if (Interlocked.CompareExchange(ref _lanWatchHooked, 1, 0) != 0) {
                return;
            }
            WifiWindowsDnssdBrowser.EndpointReady += OnLanEndpointReady;
            WifiDebugLogger.Log("LanWatch hooked");
        }

        // Live RSSI push from the touch stream (cached update only — caller controls the event).
        public bool TryUpdateWifiRssi(int? rssiDbm) {
            // Acts only when exactly one board is live. It returns true only if the cached RSSI
            // changed, in which case the list-changed event has already fired with
            // RssiNotifyReason.
            List<WifiSession> snapshot = CopyLive();
            if (snapshot.Count != 1) {
                return false;
            }
            return TryUpdateWifiRssi(snapshot[0], rssiDbm);
        }

        /// <summary>
        /// For each live session, a verify that is launched, pending or busy takes this tick. Only
        /// sessions whose verify is done, or whose client is gone, can get an RSSI probe when
        /// includeSignal is set.
        /// </summary>
        internal void TickSessionWatch(bool includeSignal)
        {
            if (_disposed)
            {
                return;
            }
            foreach (WifiSession session in CopyLive())
            {
                if (TryVerifyTouchInfo(session, background: true))
                {
                    continue;
                }
                if (includeSignal)
                {
                    ProbeAndPublishRssi(session);
                }
            }
        }

        public void Dispose() {
            if (_disposed) {
                return;
            }
            // The flag is set before teardown so scheduled connects and LAN events that fire
            // meanwhile bail out.
            _disposed = true;
            if (Interlocked.Exchange(ref _lanWatchHooked, 0) != 0) {
                WifiWindowsDnssdBrowser.EndpointReady -= OnLanEndpointReady;
            }
            WifiWindowsDnssdBrowser.Stop();
            List<WifiSession> sessions;
            lock (_lock) {
                sessions = new List<WifiSession>(_sessions.Values);
            }
            foreach (WifiSession s in sessions) {
                // Marking the board stopped first means a reconnect task already past its delay
                // still refuses it. Teardown is awaited synchronously, and an exception for one
                // session is logged without stopping the rest.
                MarkStopped(s.Host, s.InstanceName);
                try {
                    TearDownSessionAsync(s, notify: false, "WiFi dispose", remove: true)
                        .GetAwaiter().GetResult();
                } catch (Exception ex) {
                    CrashLogger.LogException("WifiDeviceManager.Dispose", ex);
                }
            }
        }

        /// <summary>
        /// Records the alias on the session even when no cache exists yet, then renames the cached
        /// product. A null or blank alias falls back to the instance name or host. For example
        /// alias "Lab" sets ProductName and LastDisplayAlias to "Lab", while a null alias with
        /// instance "Jaltavel-01" sets ProductName "Jaltavel-01" and LastDisplayAlias null.
        /// </summary>
        private void ApplyDisplayAlias(WifiSession session, string? alias, bool notify) {
            string? normalized = string.IsNullOrWhiteSpace(alias) ? null : alias.Trim();
            string identity;
            bool changed = false;
            lock (_lock) {
                // Remember explicit D4 replies per-session even when no cached product is present yet.
                session.BoardAliasKnown = true;
                session.BoardAlias = normalized;
                if (session.Cached == null) {
                    return;
                }
                identity = normalized ?? BoardIdentityUnlocked(session);
                if (string.IsNullOrEmpty(identity)) {
                    return;
                }
                session.LastDisplayAlias = TryWifiDisplayAlias(identity);
                changed = !string.Equals(session.Cached.ProductName, identity, StringComparison.Ordinal);
                if (changed) {
                    // Cached objects are replaced with a new copy rather than edited, so a
                    // reference read earlier under the lock stays a consistent snapshot.
                    session.Cached = CloneCached(session.Cached, productName: identity);
                }
            }
            // Layout and list events fire only when the product name actually changed and the
            // caller asked for notification.
            if (!notify || !changed) {
                return;
            }
            _ctx.InvalidateLayoutCache("WiFiAlias");
            _ctx.NotifyDeviceListChanged("WiFiAlias");
        }

        private bool TryGetBoardAlias(WifiSession session, out string? alias) {
            lock (_lock) {
                alias = session.BoardAlias;
                return session.BoardAliasKnown;
            }
        }

        /// <summary>
        /// The status query runs outside the lock. The result is applied only if the same client is
        /// still bound and a cache exists, so a reply from a replaced client is dropped.
        /// </summary>
        private void TryRefreshWifiSsid(WifiSession session) {
            WifiFdTouchClient? client = session.Client;
            if (client?.IsConnected != true) {
                return;
            }
            if (!TryQueryWifiStatus(client, out string ssid, out bool connected, out int rssi)) {
                return;
            }
            lock (_lock) {
                if (session.Client != client || session.Cached == null) {
                    return;
                }
                if (!string.Equals(session.Cached.WifiSsid, ssid, StringComparison.Ordinal)) {
                    session.Cached = CloneCached(session.Cached, wifiSsid: ssid, updateWifiSsid: true);
                    WifiDebugLogger.Log($"WifiSsid \"{ssid}\"");
                }
            }
            // RSSI is pushed only when the board reports that it is connected; the SSID is stored
            // either way.
            if (connected) {
                TryUpdateWifiRssi(session, rssi);
            }
        }

        /// <summary>
        /// Returns false for no live client, no cache, or an unchanged value. The list-changed
        /// event fires outside the lock.
        /// </summary>
        private bool TryUpdateWifiRssi(WifiSession session, int? rssiDbm) {
            bool changed;
            lock (_lock) {
                if (session.Client?.IsConnected != true || session.Cached == null) {
                    return false;
                }
                if (session.Cached.WifiRssiDbm == rssiDbm) {
                    return false;
                }
                session.Cached = CloneCached(session.Cached, wifiRssi: rssiDbm);
                changed = true;
            }
            if (changed) {
                _ctx.NotifyDeviceListChanged(RssiNotifyReason);
            }
            return changed;
        }

        /// <summary>
        /// Reuses the session at this host, or creates one, and resets all per-connection state.
        /// Handlers move from any earlier client to the new one inside the lock, and the earlier
        /// client is disposed only after the lock is released.
        /// </summary>
        private WifiSession BindSession(
            WifiFdTouchClient client,
            string ipv4,
            int port,
            string path,
            int deviceIndex,
            string? instanceName,
            int? rssiDbm) {
            WifiSession session;
            WifiFdTouchClient? previous;
            lock (_lock) {
                if (!_sessions.TryGetValue(ipv4, out session)) {
                    session = new WifiSession { Host = ipv4 };
                    _sessions[ipv4] = session;
                }
                previous = session.Client;
                if (previous != null) {
                    Unhook(session, previous);
                }
                session.Client = client;
                session.Path = path;
                session.DeviceIndex = deviceIndex;
                session.Host = ipv4;
                session.Port = port;
                // When a connect passes no name, the name learned on an earlier connection is
                // kept.
                session.InstanceName = instanceName ?? session.InstanceName;
                // Suppression and touch timing start fresh; verify decides suppression again once
                // the checksum is known.
                Volatile.Write(ref session.Suppress, 0);
                Interlocked.Exchange(ref session.LastTouchTick, 0);
                // New TCP session may be a different board (or the same board after reboot) — never preload
                // a manual rename from LastDisplayAlias; rename must be re-read from D4/B7.
                session.BoardAliasKnown = false;
                session.BoardAlias = null;
                // This provisional cache has no descriptor and is not hardware-verified, which is
                // what makes TryVerifyTouchInfo treat the session as needing verification.
                session.Cached = new HidDeviceInfo {
                    DevicePath = path,
                    ProductName = string.IsNullOrWhiteSpace(session.InstanceName)
                        ? ipv4
                        : session.InstanceName!.Trim(),
                    VendorId = 0x1101,
                    ProductId = 0x0060,
                    IsConnected = true,
                    WifiRssiDbm = rssiDbm ?? session.LastRssi,
                };
                Hook(session, client);
            }
            // The check keeps a rebind with the same client object from disposing the client it
            // just bound.
            if (previous != null && !ReferenceEquals(previous, client)) {
                DisposeClient(previous);
            }
            return session;
        }

        private void Hook(WifiSession session, WifiFdTouchClient client) {
            // Each lambda captures both the session and this exact client, so handlers can use
            // Owns to ignore events from a client that has since been replaced. The delegates are
            // stored so Unhook can remove exactly these instances.
            var touchHandler = new Action<HidTouchFrame>(frame => OnTouchFrameReceived(session, client, frame));
            var keyHandler = new Action<byte>(key => OnShortcutKeyReceived(session, client, key));
            var disposeHandler = new Action(() => OnClientDisconnected(session, client));
            session.TouchHandler = touchHandler;
            session.ShortcutHandler = keyHandler;
            session.DisconnectHandler = disposeHandler;
            client.TouchFrameReceived += touchHandler;
            client.ShortcutKeyReceived += keyHandler;
            client.Disconnected += disposeHandler;
        }

        /// <summary>
        /// Removing handlers before a client is disposed or replaced keeps late events from
        /// reaching a session that now belongs to someone else.
        /// </summary>
        private static void Unhook(WifiSession session, WifiFdTouchClient client) {
            if (session.TouchHandler != null) {
                client.TouchFrameReceived -= session.TouchHandler;
            }
            if (session.ShortcutHandler != null) {
                client.ShortcutKeyReceived -= session.ShortcutHandler;
            }
            if (session.DisconnectHandler != null) {
                client.Disconnected -= session.DisconnectHandler;
            }
            session.TouchHandler = null;
            session.ShortcutHandler = null;
            session.DisconnectHandler = null;
        }

        // True = verify ran, was launched or is still pending; false = no live session, or the cache is already verified.
        private bool TryVerifyTouchInfo(WifiSession session, bool background, bool force = false) {
            WifiFdTouchClient? client;
            string? path;
            int? rssi;
            bool needsVerify;
            lock (_lock) {
                client = session.Client;
                path = session.Path;
                rssi = session.Cached?.WifiRssiDbm;
                // A null cache, a missing descriptor or a flag other than true all count as
                // unverified.
                needsVerify = session.Cached == null
                    || string.IsNullOrEmpty(session.Cached.DeviceDesc)
                    || session.Cached.HardwareVerified != true;
            }
            if (client?.IsConnected != true || string.IsNullOrEmpty(path)) {
                return false;
            }
            if (!force && background && !needsVerify) {
                return false;
            }
            if (background && Volatile.Read(ref session.VerifyInFlight) != 0) {
                return true;
            }
            if (background) {
                long lastTouch = Interlocked.Read(ref session.LastTouchTick);
                // Touch activity within TouchBusySkipMs postpones a background verify, since
                // command round-trips would share the link with the touch stream. For example, a
                // last frame 3000 ms ago is still busy.
                if (lastTouch != 0 && Environment.TickCount64 - lastTouch < TouchBusySkipMs) {
                    return true;
                }
                WifiFdTouchClient? boundClient = client;
                string verifyPath = path;
                int? seed = rssi;
                _ = Task.Run(() => { try { RunPostConnectVerify(session, boundClient, verifyPath, seed, settle: false); } catch (Exception ex) { if (WifiDebugLogger.IsExpectedTransportClose(ex)) { WifiDebugLogger.LogTransportClose("PostConnectVerify", ex); } else { WifiDebugLogger.LogException("PostConnectVerify", ex); CrashLogger.LogException("WifiDeviceManager.PostConnectVerify", ex); } } });
                return true;
            }
            // The foreground path runs on the caller's thread and passes force through, so the
            // busy defer inside is skipped.
            RunPostConnectVerify(session, client, path, rssi, settle: false, force: force);
            return true;
        }

        /// <summary>
        /// Runs A3 descriptor and hardware verify, the A9 collaborative query and up to three link
        /// pings, then accepts or drops the touch cache. VerifyInFlight makes overlapping runs for
        /// one session skip and is cleared in the finally. Owns is rechecked after each network
        /// stage so work stops once the client is replaced or drops.
        /// </summary>
        private void RunPostConnectVerify(
            WifiDeviceManager.WifiSession session,
            WifiFdTouchClient client,
            string path,
            int? seedRssi,
            bool settle = true,
            bool force = false) {
            if (Interlocked.CompareExchange(ref session.VerifyInFlight, 1, 0) != 0) {
                WifiDebugLogger.Log("PostConnectVerify SKIP already in-flight");
                return;
            }
            long t0 = Environment.TickCount64;
            try {
            if (!Owns(session, client)) {
                WifiDebugLogger.Log("PostConnectVerify abort: client gone");
                return;
            }
            if (settle) {
                // The 200 ms pause applies only on the first verify after ConnectAsync; periodic
                // re-verifies pass settle false.
                Thread.Sleep(200);
            }
            long lastTouch = Interlocked.Read(ref session.LastTouchTick);
            if (!force && lastTouch != 0 && Environment.TickCount64 - lastTouch < TouchBusySkipMs) {
                WifiDebugLogger.Log("PostConnectVerify defer (touch busy)");
                // A deferred verify leaves the cache as it was; the watch timer is resynced so a
                // later tick can try again.
                _ctx.SyncDeviceWatchTimer();
                return;
            }
            // The result is only logged here, but the call may also refresh the cache from a fresh
            // A9 query as a side effect.
            bool sameAsUsb = IsWifiSameDeviceAsConnectedUsb(session, client);
            WifiDebugLogger.Log($"PostConnectVerify sameAsUsb={sameAsUsb} settle={settle} path={path}");
            if (!Owns(session, client)) {
                return;
            }
            string? desc = null;
            try {
                desc = client.QueryDeviceDesc();
            } catch (Exception ex) {
                WifiDebugLogger.LogException("QueryDeviceDesc", ex);
            }
            WifiDebugLogger.Log("A3 desc=" + (desc == null ? "null" : "\"" + desc + "\""));
            bool? verified = null;
            // Without a descriptor, hardware verify is not attempted, so verified stays null and
            // is logged as "skipped".
            if (!string.IsNullOrEmpty(desc)) {
                try {
                    verified = client.HardwareVerify(desc!);
                } catch (Exception ex) {
                    WifiDebugLogger.LogException("HardwareVerify", ex);
                }
            }
            WifiDebugLogger.Log($"A3 verify={verified?.ToString() ?? "skipped"}");
            ushort csum = 0;
            ushort fwCsum = 0;
            int width = 0;
            int height = 0;
            WbCollaborativeInfo? collab = null;
            try {
                collab = client.QueryCollaborativeInfo(out csum, out width, out height, out fwCsum);
            } catch (Exception ex) {
                WifiDebugLogger.LogException("QueryCollaborative", ex);
            }
            WifiDebugLogger.Log(
                $"A9 collab={(collab == null ? "null" : $"pos={collab.BoardPosition} interactive={collab.SupportsInteractive}")} " +
                $"csum=0x{csum:X4} esp=0x{fwCsum:X4} size={width}x{height}");
            if (!Owns(session, client)) {
                return;
            }
            int? rssi = seedRssi;
            // Up to three pings run, 80 ms apart, stopping at the first that returns an RSSI. Any
            // reply that carries an alias is applied along the way, and if no ping yields RSSI the
            // seed value stays.
            for (int i = 0; i < 3; i += 1) {
                WifiDebugLogger.Log($"ping probe try={i + 1}/3");
                var (ping, pingDbm, _, aliasKnown, ping6Alias) = client.ProbeLinkPing(LinkPingTimeoutMs);
                if (aliasKnown) {
                    ApplyDisplayAlias(session, ping6Alias, notify: false);
                }
                if (ping && pingDbm != null) {
                    rssi = pingDbm;
                    WifiDebugLogger.Log($"ping probe success rssi={rssi}");
                    break;
                }
                Thread.Sleep(80);
            }
            // The board is rejected only when verify explicitly failed, or when neither a
            // descriptor nor collaborative info came back. For example, verified false means
            // reject; a null descriptor with collab present means accept, since verified stays
            // null.
            bool accept = verified is not false && (!string.IsNullOrEmpty(desc) || collab != null);
            if (!accept) {
                bool hadTouch = DropTouchUartCache(session, rssi);
                SyncVerifiedPathFromCache(session);
                // Listeners are told only when real touch data was lost, or on the initial
                // connect, so periodic misses on a plain board stay silent.
                if (hadTouch || settle) {
                    _ctx.InvalidateLayoutCache("WiFi verify");
                    _ctx.NotifyDeviceListChanged("WiFi verify");
                }
                _ctx.SyncDeviceWatchTimer();
                WifiDebugLogger.LogStep("PostConnectVerify MISS touch UART", t0, $"hadTouch={hadTouch} settle={settle}");
                return;
            }
            var info = new HidDeviceInfo {
                DevicePath = path,
                ProductName = CurrentProductName(session),
                VendorId = 0x1101,
                ProductId = 0x0060,
                IsConnected = true,
                DeviceDesc = desc,
                HardwareVerified = true,
                WidthMm = width,
                HeightMm = height,
                Checksum = csum,
                FirmwareChecksum = fwCsum,
                WifiRssiDbm = rssi,
                CollaborativeInfo = collab,
            };
            // ApplyCache merges this data, keeping earlier values where the new ones are zero or
            // empty, and suppression is then recomputed without a notify because the calls below
            // notify anyway.
            ApplyCache(session, info);
            SyncVerifiedPathFromCache(session);
            RecomputeUsbDuplicateSuppressFlag(session, notifyIfChanged: false);
                _ctx.InvalidateLayoutCache("WiFi verify");
            _ctx.NotifyDeviceListChanged("WiFi verify");
            _ctx.SyncDeviceWatchTimer();
            WifiDebugLogger.LogStep("PostConnectVerify DONE", t0, $"accept={accept} rssi={rssi?.ToString() ?? "null"} suppress={Volatile.Read(ref session.Suppress) != 0}");
            } finally {
                Interlocked.Exchange(ref session.VerifyInFlight, 0);
            }
        }

        // Same board as a connected USB device? Matched by board checksum (cached first, then a fresh A9 query).
        private bool IsWifiSameDeviceAsConnectedUsb(WifiSession session, WifiFdTouchClient client) {
            if (!_ctx.HasAnyUsbTouchDevice()) {
                return false;
            }
            HidDeviceInfo? cur;
            lock (_lock) {
                cur = session.Cached;
            }
            ushort csum = cur?.Checksum ?? 0;
            if (csum != 0 && _ctx.HasUsbProjectingSameChecksum(csum)) {
                return true;
            }
            try {
                WbCollaborativeInfo? collab = client.QueryCollaborativeInfo(
                    out ushort tpChecksum,
                    out int width,
                    out int height,
                    out ushort fwChecksum);
                if (collab == null) {
                    return false;
                }
                // Fields the A9 reply did not supply (zero size or checksum) keep their cached
                // values, and the current suppression flag carries over.
                ApplyCache(session, new HidDeviceInfo {
                    DevicePath = session.Path,
                    ProductName = CurrentProductName(session),
                    VendorId = 0x1101,
                    ProductId = 0x0060,
                    IsConnected = true,
                    DeviceDesc = cur?.DeviceDesc,
                    HardwareVerified = cur?.HardwareVerified,
                    WidthMm = width > 0 ? width : cur?.WidthMm ?? 0,
                    HeightMm = height > 0 ? height : cur?.HeightMm ?? 0,
                    Checksum = tpChecksum != 0 ? tpChecksum : cur?.Checksum ?? 0,
                    FirmwareChecksum = fwChecksum != 0 ? fwChecksum : cur?.FirmwareChecksum ?? 0,
                    WifiRssiDbm = cur?.WifiRssiDbm,
                    CollaborativeInfo = collab,
                    SuppressTouchAsUsbDuplicate = cur?.SuppressTouchAsUsbDuplicate ?? false,
                });
                return tpChecksum != 0 && _ctx.HasUsbProjectingSameChecksum(tpChecksum);
            } catch (Exception ex) {
                CrashLogger.LogException("Wifi: IsWifiSameDeviceAsConnectedUsb", ex);
                return false;
            }
        }

        private void ApplyBoardPosition(WifiSession session, BoardPosition position) {
            lock (_lock) {
                if (session.Cached == null) {
                    return;
                }
                WbCollaborativeInfo? existing = session.Cached.CollaborativeInfo;
                // Any real position makes the board interactive. Clearing to None keeps the
                // earlier interactive flag, or true when no collaborative info existed.
                WbCollaborativeInfo updated = new() {
                    SupportsInteractive = position != BoardPosition.None || (existing?.SupportsInteractive ?? true),
                    BoardPosition = position,
                    SupportsWireless = existing?.SupportsWireless ?? true,
                    WirelessKind = existing?.WirelessKind ?? XsWirelessKind.None,
                };
                session.Cached = CloneCached(session.Cached, collab: updated);
            }
            // Suppression is recomputed with notify on, and the layout cache is invalidated even
            // when the flag stays the same.
            RecomputeUsbDuplicateSuppressFlag(session, notifyIfChanged: true);
            _ctx.InvalidateLayoutCache("WiFi ApplyBoardPosition");
        }

        // Returns whether this session had real touch data before (so the caller knows to notify).
        private bool DropTouchUartCache(WifiSession session, int? rssi) {
            bool hadTouch;
            lock (_lock) {
                hadTouch = session.Cached?.HardwareVerified == true
                    || session.Cached?.CollaborativeInfo != null
                    || !string.IsNullOrEmpty(session.Cached?.DeviceDesc)
                    || (session.Cached?.Checksum ?? 0) != 0;
                session.Cached = new HidDeviceInfo {
                    DevicePath = session.Path,
                    ProductName = session.Cached?.ProductName ?? ProductNameUnlocked(session),
                    VendorId = 0x1101,
                    ProductId = 0x0060,
                    IsConnected = true,
                    HardwareVerified = false,
                    WifiRssiDbm = rssi ?? session.Cached?.WifiRssiDbm,
                    WifiSsid = session.Cached?.WifiSsid,
                };
            }
            RecomputeUsbDuplicateSuppressFlag(session, notifyIfChanged: false);
            return hadTouch;
        }

        /// <summary>
        /// Merges new data over the current cache. Zero sizes and checksums, empty strings and null
        /// flags in info keep the existing value. For example, an existing Checksum of 0x1234 with
        /// an incoming 0 stays 0x1234. The suppression field is copied from the session flag, not
        /// from info.
        /// </summary>
        private void ApplyCache(WifiSession session, HidDeviceInfo info) {
            lock (_lock) {
                HidDeviceInfo? existing = session.Cached;
                bool suppress = Volatile.Read(ref session.Suppress) != 0;
                session.Cached = new HidDeviceInfo {
                    DevicePath = string.IsNullOrEmpty(info.DevicePath) ? session.Path : info.DevicePath,
                    ProductName = string.IsNullOrWhiteSpace(info.ProductName)
                        ? ProductNameUnlocked(session)
                        : info.ProductName,
                    VendorId = 0x1101,
                    ProductId = 0x0060,
                    IsConnected = true,
                    WidthMm = info.WidthMm > 0 ? info.WidthMm : existing?.WidthMm ?? 0,
                    HeightMm = info.HeightMm > 0 ? info.HeightMm : existing?.HeightMm ?? 0,
                    Checksum = info.Checksum != 0 ? info.Checksum : existing?.Checksum ?? 0,
                    FirmwareChecksum = info.FirmwareChecksum != 0 ? info.FirmwareChecksum : existing?.FirmwareChecksum ?? 0,
                    WifiRssiDbm = info.WifiRssiDbm ?? existing?.WifiRssiDbm,
                    WifiSsid = !string.IsNullOrEmpty(info.WifiSsid) ? info.WifiSsid : existing?.WifiSsid,
                    DeviceDesc = !string.IsNullOrEmpty(info.DeviceDesc) ? info.DeviceDesc : existing?.DeviceDesc,
                    HardwareVerified = info.HardwareVerified ?? existing?.HardwareVerified,
                    CollaborativeInfo = info.CollaborativeInfo ?? existing?.CollaborativeInfo,
                    SuppressTouchAsUsbDuplicate = suppress,
                };
            }
            RecomputeUsbDuplicateSuppressFlag(session, notifyIfChanged: false);
        }

        // Mirror the cached hardware-verified state into the context's verified path set.
        private void SyncVerifiedPathFromCache(WifiSession session) {
            HidDeviceInfo? snapshot;
            string? path;
            lock (_lock) {
                snapshot = session.Cached;
                path = session.Path;
            }
            if (string.IsNullOrEmpty(path)) {
                return;
            }
            if (snapshot?.HardwareVerified == true) {
                _ctx.AddVerifiedPath(path);
            } else {
                _ctx.RemoveVerifiedPath(path);
            }
        }

        /// <summary>
        /// Suppresses a live board whose cached checksum is nonzero and matches a USB device
        /// projecting the same checksum. An offline or pathless session is simply cleared. The
        /// cached copy is updated to mirror the flag, but events fire only when notifyIfChanged is
        /// set and the flag actually flipped.
        /// </summary>
        private void RecomputeUsbDuplicateSuppressFlag(WifiSession session, bool notifyIfChanged) {
            if (string.IsNullOrEmpty(session.Path) || session.Client?.IsConnected != true) {
                bool cleared = Interlocked.Exchange(ref session.Suppress, 0) != 0 && notifyIfChanged;
                if (cleared) {
                    _ctx.InvalidateLayoutCache("WiFi UsbDup offline clear");
                    _ctx.NotifyDeviceListChanged("WiFi UsbDup offline clear");
                }
                return;
            }
            HidDeviceInfo? snapshot;
            lock (_lock) {
                snapshot = session.Cached;
            }
            ushort checksum = snapshot?.Checksum ?? 0;
            bool suppress = checksum != 0 && _ctx.HasUsbProjectingSameChecksum(checksum);
            bool oldFlag = Interlocked.Exchange(ref session.Suppress, suppress ? 1 : 0) != 0;
            bool flagChanged = notifyIfChanged && oldFlag != suppress;
            // The cached flag is synced whenever it differs from the session flag, even when no
            // notify follows.
            if (snapshot != null && snapshot.SuppressTouchAsUsbDuplicate != suppress) {
                lock (_lock) {
                    if (session.Cached != null) {
                        session.Cached = CloneCached(session.Cached, suppress: suppress);
                    }
                }
            }
            if (flagChanged) {
                _ctx.InvalidateLayoutCache("WiFi UsbDup flag flipped");
                _ctx.NotifyDeviceListChanged("WiFi UsbDup flag flipped");
            }
        }

        /// <summary>
        /// Skips suppressed boards, a probe already in flight for this session, and boards that
        /// touched within TouchBusySkipMs. Every early return after the flag is claimed releases
        /// it, and the finally releases it on the probe path.
        /// </summary>
        private void ProbeAndPublishRssi(WifiSession session) {
            if (Volatile.Read(ref session.Suppress) != 0) {
                return;
            }
            if (Interlocked.CompareExchange(ref session.LinkProbeInFlight, 1, 0) != 0) {
                return;
            }
            long lastTouch = Interlocked.Read(ref session.LastTouchTick);
            if (lastTouch != 0 && Environment.TickCount64 - lastTouch < TouchBusySkipMs) {
                Interlocked.Exchange(ref session.LinkProbeInFlight, 0);
                return;
            }
            WifiFdTouchClient? client = session.Client;
            if (client?.IsConnected != true) {
                Interlocked.Exchange(ref session.LinkProbeInFlight, 0);
                return;
            }
            try {
                var (ok, rssi, _, aliasKnown, liveAlias) = client.ProbeLinkPing(LinkPingTimeoutMs);
                if (aliasKnown) {
                    ApplyDisplayAlias(session, liveAlias, notify: false);
                }
                if (ok && rssi.HasValue) {
                    // A changed value raises the RSSI event through TryUpdateWifiRssi; a miss is
                    // only logged.
                    TryUpdateWifiRssi(session, rssi.Value);
                } else {
                    WifiDebugLogger.Log($"RssiPoll miss ok={ok} rssi={rssi?.ToString() ?? "null"} path={session.Path}");
                }
            } catch (Exception ex) {
                if (WifiDebugLogger.IsExpectedTransportClose(ex)) {
                    WifiDebugLogger.LogTransportClose("ProbeRssi", ex);
                } else {
                    CrashLogger.LogException("WifiDeviceManager.ProbeRssi", ex);
                }
            } finally {
                Interlocked.Exchange(ref session.LinkProbeInFlight, 0);
            }
        }

        /// <summary>
        /// Counts ghost sessions too, so a board that is already being reconnected is not looked up
        /// again by name.
        /// </summary>
        private bool HasSessionNamed(string? name) {
            string? n = NormalizeBoardInstanceName(name);
            if (n == null) {
                return false;
            }
            lock (_lock) {
                foreach (WifiSession s in _sessions.Values) {
                    string? sn = NormalizeBoardInstanceName(s.InstanceName);
                    if (sn != null && sn.Equals(n, StringComparison.OrdinalIgnoreCase)) {
                        return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// Reacts to a browser endpoint for a host that is not live. If a ghost carries the same
        /// name, it is moved to the new address and reconnected. Otherwise only a board saved in
        /// the setup store, not stopped and without any session, is looked up by name.
        /// </summary>
        private void OnLanEndpointReady(WifiMdnsEndpoint ep) {
            if (_disposed || _ctx.IsDisposed) {
                return;
            }
            if (!WifiFdTouchClient.TryParseIpv4(ep.Host, out string ipv4)) {
                return;
            }
            if (IsConnectedHost(ipv4)) {
                return;
            }
            string? name = NormalizeBoardInstanceName(ep.InstanceName);
            WifiSession? ghost = name == null ? null : FindGhostByName(name);
            if (ghost != null) {
                if (IsStopped(ipv4, name)) {
                    return;
                }
                // A port of 0 or less falls back to DefaultPort; the move is skipped if the ghost
                // went live or another session holds the target IP.
                MoveGhost(ghost, ipv4, ep.Port > 0 ? ep.Port : DefaultPort);
                ScheduleConnect(ghost, "watcher");
                return;
            }
            // Only act for boards saved earlier — never an unasked-for background Wifi link.
            if (string.IsNullOrWhiteSpace(name) || IsStopped(ipv4, name) || HasSessionNamed(name)) {
                return;
            }
            if (!MeetingSetupStore.HasWifiBoard(name)) {
                return;
            }
            // The browser's current IPv4 snapshot is copied into the LAN cache before the lookup,
            // so fallback lookups see the same data.
            WifiMdnsBrowser.RememberLive(WifiWindowsDnssdBrowser.SnapshotIpv4());
            TryReconnectNamed(name, "watcher", ep);
        }

        /// <summary>
        /// Picks an endpoint in this order: the one passed by the watcher, a browser match by name,
        /// then the LAN cache or our own last session. When none has a usable IPv4, a saved address
        /// is probed instead, or the wait is logged unless this is a ScanNow pass. A usable
        /// endpoint gets a ghost and a scheduled connect.
        /// </summary>
        private void TryReconnectNamed(string name, string reason, WifiMdnsEndpoint? preferred = null) {
            if (_disposed || _ctx.IsDisposed) {
                return;
            }
            if (IsStopped(null, name)) {
                return;
            }
            // Prefer the endpoint the watcher already observed for THIS connect (board may rebind its
            // IP after queue drain, AP event, or watchdog reconnect — never reconnect to a stale IP).
            WifiMdnsEndpoint? ep = preferred;
            if (ep == null || !WifiFdTouchClient.TryParseIpv4(ep.Host, out _)) {
                ep = WifiWindowsDnssdBrowser.TryMatch(name);
                if (ep != null) {
                    WifiMdnsBrowser.RememberLive(WifiWindowsDnssdBrowser.SnapshotIpv4());
                }
            }
            if (ep == null) {
                ep = TryFallbackNamedEndpoint(name);
            }
            if (ep == null || !WifiFdTouchClient.TryParseIpv4(ep.Host, out string ipv4)) {
                if (MeetingSetupStore.TryGetBoardAddress(name, out _, out _)) {
                    _ = ConnectSavedIfReachableAsync(name, reason);
                } else if (!string.Equals(reason, "ScanNow", StringComparison.Ordinal)) {
                    WifiDebugLogger.Log($"AutoMdns wait watcher for {name} ({reason})");
                }
                return;
            }
            // Live hosts and stopped boards are skipped here, and hosts that recently failed are
            // skipped below, before any ghost is created.
            if (IsConnectedHost(ipv4) || IsStopped(ipv4, name)) {
                return;
            }
            if (ShouldSkipFailedHost(ipv4)) {
                WifiDebugLogger.Log($"AutoMdns skip recent-fail {ipv4} ({reason})");
                return;
            }
            int port = ep.Port > 0 ? ep.Port : DefaultPort;
            WifiSession ghost = EnsureGhost(ipv4, port, name, ep.RssiDbm);
            ScheduleConnect(ghost, reason);
        }

        /// <summary>
        /// Found reports whether the store had an address; Reachable is non-null only when that
        /// address answered the reachability check.
        /// </summary>
        internal readonly record struct SavedAddressProbe(bool Found, string Host, WifiMdnsEndpoint? Reachable);

        // A reachable saved address is only a candidate; ConnectAsync still performs the TCP connect
        // and contract checks before this becomes a selectable Wifi board.
        internal async Task<SavedAddressProbe> ProbeSavedAddressAsync(string? name, CancellationToken cancellationToken = default) {
            if (!MeetingSetupStore.TryGetBoardAddress(name, out string host, out int port)) {
                return new SavedAddressProbe(Found: false, Host: string.Empty, null);
            }
            // The reachability check honors the caller's token; the 2 is passed as given.
            bool reachable = await WifiMdnsBrowser.IsIpv4ReachableAsync(host, cancellationToken, 2).ConfigureAwait(false);
            return new SavedAddressProbe(
                Found: true,
                Host: host,
                reachable ? new WifiMdnsEndpoint {
                    InstanceName = NormalizeBoardInstanceName(name) ?? name!,
                    Host = host,
                    Port = port > 0 ? port : DefaultPort,
                } : null);
        }

        // No mDNS browser needed: a board that is up answers on its own remembered IP.
        // Probe first and connect silently if it is up.
        private async Task ConnectSavedIfReachableAsync(string? name, string reason) {
            if (!MeetingSetupStore.TryGetBoardAddress(name, out string host, out int port)) {
                return;
            }
            string key = name + "|" + host;
            lock (_lock) {
                if (!_savedConnectKeys.Add(key)) {
                    return;
                }
            }
            try {
                SavedAddressProbe probe = await ProbeSavedAddressAsync(name).ConfigureAwait(false);
                WifiMdnsEndpoint? ep = probe.Reachable;
                if (ep == null) {
                    if (probe.Found) {
                        WifiDebugLogger.Log("AutoMdns saved unreachable " + name + " " + host);
                    }
                    return;
                }
                // The probe awaited network I/O, so disposal, stops and new sessions are checked
                // again before any ghost is created.
                if (_disposed || _ctx.IsDisposed || IsStopped(null, name)) {
                    return;
                }
                if (!WifiFdTouchClient.TryParseIpv4(ep.Host, out string ipv4)) {
                    return;
                }
                if (IsConnectedHost(ipv4) || IsStopped(ipv4, name) || HasSessionNamed(name)) {
                    return;
                }
                if (ShouldSkipFailedHost(ipv4)) {
                    return;
                }
                int p = ep.Port > 0 ? ep.Port : DefaultPort;
                WifiSession ghost = EnsureGhost(ipv4, p, name!, ep.RssiDbm);
                ScheduleConnect(ghost, reason + " saved");
            } finally {
                lock (_lock) {
                    _savedConnectKeys.Remove(key);
                }
            }
        }

        /// <summary>
        /// Only acts when wireless is enabled and the manager is alive; names already stopped or
        /// already backed by a session are skipped.
        /// </summary>
        internal void ReconnectSavedBoards() {
            if (!C3Wireless.Enabled || _disposed || _ctx.IsDisposed) {
                return;
            }
            foreach (string name in MeetingSetupStore.WifiBoardNames()) {
                if (!IsStopped(null, name) && !HasSessionNamed(name)) {
                    TryReconnectNamed(name, "saved");
                }
            }
        }

        /// <summary>
        /// Expired entries are removed as a side effect. For example, a failure at tick 10000 skips
        /// the host when checked at 12000 but allows it at 13500, removing the entry.
        /// </summary>
        private bool ShouldSkipFailedHost(string ipv4) {
            lock (_lock) {
                if (!_failedHosts.TryGetValue(ipv4, out long failedAt)) {
                    return false;
                }
                if (Environment.TickCount64 - failedAt < FailedIpRetryMs) {
                    return true;
                }
                _failedHosts.Remove(ipv4);
                return false;
            }
        }

        /// <summary>
        /// A success clears the host's entry; a failure records the current tick, restarting the
        /// FailedIpRetryMs window.
        /// </summary>
        private void NoteConnectOutcome(string ipv4, bool ok) {
            lock (_lock) {
                if (ok) {
                    _failedHosts.Remove(ipv4);
                } else {
                    _failedHosts[ipv4] = Environment.TickCount64;
                }
            }
        }

        /// <summary>
        /// At most one reconnect runs per ghost, guarded by AutoReconnectScheduled, which the
        /// finally clears. After AutoReconnectDelayMs, disposal, stops, an already-live client and
        /// the failed-host window are all checked again. The connect goes through ConnectAsync as
        /// non-user, and its outcome feeds the failed-host backoff.
        /// </summary>
        private void ScheduleConnect(WifiSession ghost, string reason) {
            if (IsStopped(ghost.Host, ghost.InstanceName)) {
                return;
            }
            if (Interlocked.CompareExchange(ref ghost.AutoReconnectScheduled, 1, 0) != 0) {
                return;
            }
            _ = Task.Run(async () => {
                try {
                    await Task.Delay(AutoReconnectDelayMs).ConfigureAwait(false);
                    if (_disposed || _ctx.IsDisposed) {
                        return;
                    }
                    if (IsStopped(ghost.Host, ghost.InstanceName)) {
                        return;
                    }
                    // These ghost fields are read without the lock; MoveGhost may change Host and
                    // Port during the delay, and the connect uses whatever they hold at this
                    // point.
                    if (ghost.Client?.IsConnected ?? false) {
                        return;
                    }
                    if (!WifiFdTouchClient.TryParseIpv4(ghost.Host, out string ipv4)) {
                        return;
                    }
                    if (ShouldSkipFailedHost(ipv4)) {
                        WifiDebugLogger.Log($"AutoMdns skip recent-fail {ipv4} ({reason})");
                        return;
                    }
                    string? name = NormalizeBoardInstanceName(ghost.InstanceName);
                    WifiDebugLogger.Log($"AutoMdns connect {name ?? "-"} {ghost.Host}:{ghost.Port} ({reason})");
                    var (ok, msg) = await ConnectAsync(ghost.Host, ghost.Port, name, ghost.LastRssi, userInitiated: false)
                        .ConfigureAwait(false);
                    NoteConnectOutcome(ipv4, ok);
                    if (!ok) {
                        WifiDebugLogger.Log($"AutoMdns connect fail {msg}");
                    }
                } catch (Exception ex) {
                    if (WifiDebugLogger.IsExpectedTransportClose(ex)) {
                        WifiDebugLogger.LogTransportClose("AutoReconnect", ex);
                    } else {
                        CrashLogger.LogException("WifiDeviceManager.AutoReconnect", ex);
                    }
                } finally {
                    Interlocked.Exchange(ref ghost.AutoReconnectScheduled, 0);
                }
            });
        }

        /// <summary>
        /// Saves RSSI and any custom product name for reuse, unhooks and clears client, index and
        /// cache under the lock, then releases the client outside it. remove true deletes the entry
        /// (user disconnect, dispose); remove false leaves a ghost for reconnect (peer disconnect).
        /// The verified path is always dropped; layout and list events fire only with notify and a
        /// known path.
        /// </summary>
        private async Task TearDownSessionAsync(WifiSession session, bool notify, string reason, bool remove) {
            WifiDebugLogger.Log($"TearDown reason={reason} notify={notify} host={session.Host} remove={remove}");
            // The touch tick is cleared so a rebind or reconnect does not start out as busy.
            Interlocked.Exchange(ref session.LastTouchTick, 0);
            string? path;
            WifiFdTouchClient? client;
            lock (_lock) {
                client = session.Client;
                path = session.Path;
                int? rssi = session.Cached?.WifiRssiDbm;
                if (rssi.HasValue) {
                    session.LastRssi = rssi.Value;
                }
                string? aliasTail = TryWifiDisplayAlias(session.Cached?.ProductName);
                if (!string.IsNullOrWhiteSpace(aliasTail)) {
                    session.LastDisplayAlias = aliasTail;
                }
                if (client != null) {
                    Unhook(session, client);
                }
                session.Client = null;
                session.DeviceIndex = -1;
                session.Cached = null;
                if (remove) {
                    session.Path = string.Empty;
                    _sessions.Remove(session.Host);
                }
            }
            Volatile.Write(ref session.Suppress, 0);
            if (client != null) {
                await ReleaseClientAsync(client).ConfigureAwait(false);
            }
            if (!string.IsNullOrEmpty(path)) {
                _ctx.RemoveVerifiedPath(path!);
                if (notify) {
                    _ctx.InvalidateLayoutCache(reason);
                    _ctx.NotifyDeviceListChanged(reason);
                }
            }
            _ctx.SyncDeviceWatchTimer();
        }

        /// <summary>
        /// Ignores frames from a client that is no longer bound. Contact IDs are offset by device
        /// index times ContactIdStride so boards do not collide; for example, index 2 with a stride
        /// of 16 gives an offset of 32.
        /// </summary>
        private void OnTouchFrameReceived(WifiSession session, WifiFdTouchClient client, HidTouchFrame frame) {
            if (!Owns(session, client)) {
                return;
            }
            // The touch tick is stamped before the index and suppression checks, so even a
            // suppressed board counts as busy and its probes are held off.
            Interlocked.Exchange(ref session.LastTouchTick, Environment.TickCount64);
            int myIndex;
            string? myPath;
            lock (_lock) {
                myIndex = session.DeviceIndex;
                myPath = session.Path;
            }
            if (myIndex < 0 || string.IsNullOrEmpty(myPath)) {
                return;
            }
            if (Volatile.Read(ref session.Suppress) != 0) {
                return;
            }
            // Frames from a session marked as a USB duplicate are dropped so the same touches are
            // not published twice.
            _ctx.PublishFrameReceived(myIndex, TouchFrameRemap.RemapContactIds(frame, myIndex * _ctx.ContactIdStride));
        }

        private void OnShortcutKeyReceived(WifiSession session, WifiFdTouchClient client, byte keyIndex) {
            if (!Owns(session, client)) {
                return;
            }
            int myIndex;
            string? myPath;
            lock (_lock) {
                myIndex = session.DeviceIndex;
                myPath = session.Path;
            }
            if (myIndex < 0 || string.IsNullOrEmpty(myPath)) {
                return;
            }
            if (Volatile.Read(ref session.Suppress) != 0) {
                return;
            }
            // Shortcut keys follow the same ownership, index and suppression rules as touch
            // frames, but do not update the touch tick.
            _ctx.PublishShortcutKeyReceived(myIndex, keyIndex);
        }

        /// <summary>
        /// Work moves to the thread pool so the client's event thread is not blocked by teardown.
        /// The session is kept as a ghost and a reconnect is scheduled unless the manager is
        /// disposed or the board was stopped.
        /// </summary>
        private void OnClientDisconnected(WifiSession session, WifiFdTouchClient client) {
            ThreadPool.QueueUserWorkItem(_ => {
                try {
                    // The client is no longer connected here, so only the binding is checked.
                    bool bound;
                    lock (_lock) {
                        bound = ReferenceEquals(session.Client, client);
                    }
                    if (!bound) {
                        return;
                    }
                    TearDownSessionAsync(
                        session,
                        notify: true,
                        "WiFi peer disconnect",
                        remove: false).GetAwaiter().GetResult();
                    if (!_disposed && !IsStopped(session.Host, session.InstanceName)) {
                        ScheduleConnect(session, "reconnect");
                    }
                } catch (Exception ex) {
                    CrashLogger.LogException("WifiDeviceManager.OnClientDisconnected", ex);
                }
            });
        }

        /// <summary>
        /// Requires both that this client is still bound and that it is connected; handlers and
        /// verify stages use this to drop stale work.
        /// </summary>
        private static bool Owns(WifiSession session, WifiFdTouchClient client) {
            return ReferenceEquals(session.Client, client) && client.IsConnected;
        }

        /// <summary>
        /// Caller holds _lock. A non-blank cached product name wins over the board identity.
        /// </summary>
        private string ProductNameUnlocked(WifiSession session) {
            if (!string.IsNullOrWhiteSpace(session.Cached?.ProductName)) {
                return session.Cached!.ProductName!;
            }
            return BoardIdentityUnlocked(session);
        }

        /// <summary>
        /// Falls back from the trimmed instance name to the host, and returns an empty string only
        /// if both are blank.
        /// </summary>
        private static string BoardIdentityUnlocked(WifiSession session) {
            if (!string.IsNullOrWhiteSpace(session.InstanceName)) {
                return session.InstanceName!.Trim();
            }
            if (!string.IsNullOrWhiteSpace(session.Host)) {
                return session.Host;
            }
            return string.Empty;
        }

        private string CurrentProductName(WifiSession session) {
            lock (_lock) {
                return ProductNameUnlocked(session);
            }
        }

        // D4 identity wins (checksum, then IP); else a session whose identity is still unknown
        // (no checksum yet) may adopt the aliased observation for its Host.
        private WifiSession? MatchLive(ushort factChecksum, string? factIp) {
            WifiFdTouchClient.TryParseIpv4(factIp, out string? factIpv4);
            lock (_lock) {
                WifiSession? adoptByIp = null;
                foreach (WifiSession session in _sessions.Values) {
                    if (session.Client?.IsConnected != true) {
                        continue;
                    }
                    ushort csum = session.Cached?.Checksum ?? 0;
                    if (factChecksum != 0 && csum != 0) {
                        if (factChecksum != csum) {
                            continue;
                        }
                        return session;
                    }
                    if (!string.IsNullOrEmpty(factIpv4) && session.Host.Equals(factIpv4, StringComparison.OrdinalIgnoreCase)) {
                        adoptByIp = session;
                    }
                }
                return adoptByIp;
            }
        }

        private WifiSession? FindLiveByPath(string? path) {
            if (!TryHostFromPath(path, out string ipv4, out _)) {
                return null;
            }
            lock (_lock) {
                if (_sessions.TryGetValue(ipv4, out WifiSession? session)
                    && session.Client?.IsConnected == true
                    && string.Equals(session.Path, path, StringComparison.OrdinalIgnoreCase)) {
                    return session;
                }
            }
            return null;
        }

        /// <summary>
        /// Only client-less sessions are matched; name compares ignore case.
        /// </summary>
        private WifiSession? FindGhostByName(string name) {
            lock (_lock) {
                foreach (WifiSession session in _sessions.Values) {
                    if (session.Client?.IsConnected == true) {
                        continue;
                    }
                    string? sn = NormalizeBoardInstanceName(session.InstanceName);
                    if (sn != null && sn.Equals(name, StringComparison.OrdinalIgnoreCase)) {
                        return session;
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Returns an existing session at this IPv4, live or ghost, or creates a new ghost. An
        /// existing instance name is not overwritten, and RSSI is updated only when a value is
        /// given.
        /// </summary>
        private WifiSession EnsureGhost(string ipv4, int port, string name, int? rssi) {
            WifiSession session;
            lock (_lock) {
                if (!_sessions.TryGetValue(ipv4, out session!)) {
                    session = new WifiSession { Host = ipv4 };
                    _sessions[ipv4] = session;
                }
                session.Host = ipv4;
                session.Port = port;
                session.InstanceName ??= name;
                if (rssi.HasValue) {
                    session.LastRssi = rssi;
                }
            }
            return session;
        }

        /// <summary>
        /// Re-keys the ghost to the new IP. It gives up if the ghost went live or another session
        /// already holds that IP, so two entries never share one key.
        /// </summary>
        private void MoveGhost(WifiSession ghost, string ipv4, int port) {
            lock (_lock) {
                if (ghost.Client?.IsConnected == true) {
                    return;
                }
                if (!ghost.Host.Equals(ipv4, StringComparison.OrdinalIgnoreCase)) {
                    if (_sessions.TryGetValue(ipv4, out WifiSession? existing) && !ReferenceEquals(existing, ghost)) {
                        return;
                    }
                    _sessions.Remove(ghost.Host);
                    ghost.Host = ipv4;
                    _sessions[ipv4] = ghost;
                }
                ghost.Port = port;
            }
        }

        private List<WifiSession> CopyLive() {
            lock (_lock) {
                var copy = new List<WifiSession>();
                foreach (WifiSession s in _sessions.Values) {
                    if (s.Client?.IsConnected == true) {
                        copy.Add(s);
                    }
                }
                // Sorting by DeviceIndex gives a stable order; single-board overloads, list output
                // and numbering all depend on it.
                copy.Sort((a, b) => a.DeviceIndex.CompareTo(b.DeviceIndex));
                return copy;
            }
        }

        private List<WifiSession> CopyGhosts() {
            lock (_lock) {
                var copy = new List<WifiSession>();
                foreach (WifiSession s in _sessions.Values) {
                    if (s.Client?.IsConnected != true) {
                        copy.Add(s);
                    }
                }
                return copy;
            }
        }

        /// <summary>
        /// Caller must hold _lock; this reads the dictionary directly.
        /// </summary>
        private int CountLiveUnlocked() {
            int n = 0;
            foreach (WifiSession s in _sessions.Values) {
                if (s.Client?.IsConnected == true) {
                    n += 1;
                }
            }
            return n;
        }

        /// <summary>
        /// Returns the session's stored index, which is -1 for a ghost left by teardown, or -1 when
        /// no session exists.
        /// </summary>
        private int ExistingDeviceIndex(string ipv4) {
            lock (_lock) {
                if (_sessions.TryGetValue(ipv4, out WifiSession? s)) {
                    return s.DeviceIndex;
                }
            }
            return -1;
        }

        /// <summary>
        /// Returns the stored path, which can be empty for a session that has not been bound yet.
        /// </summary>
        private string PathOf(string ipv4) {
            lock (_lock) {
                if (_sessions.TryGetValue(ipv4, out WifiSession? s)) {
                    return s.Path;
                }
            }
            return string.Empty;
        }

        /// <summary>
        /// The host and the normalized name are recorded separately, so either one on its own later
        /// blocks automatic reconnects.
        /// </summary>
        private void MarkStopped(string? host, string? instanceName) {
            lock (_lock) {
                if (WifiFdTouchClient.TryParseIpv4(host, out string h)) {
                    _userStoppedHosts.Add(h);
                }
                string? n = NormalizeBoardInstanceName(instanceName);
                if (!string.IsNullOrWhiteSpace(n)) {
                    _userStoppedNames.Add(n);
                }
            }
        }

        /// <summary>
        /// Clears only what is given; a name that does not normalize leaves the name set untouched.
        /// </summary>
        private void ClearStopped(string? host, string? instanceName) {
            lock (_lock) {
                if (WifiFdTouchClient.TryParseIpv4(host, out string h)) {
                    _userStoppedHosts.Remove(h);
                }
                string? n = NormalizeBoardInstanceName(instanceName);
                if (!string.IsNullOrWhiteSpace(n)) {
                    _userStoppedNames.Remove(n);
                }
            }
        }

        /// <summary>
        /// A match on either the host or the name counts as stopped. Passing a null host checks the
        /// name alone, as name-only lookups do.
        /// </summary>
        private bool IsStopped(string? host, string? instanceName) {
            lock (_lock) {
                if (WifiFdTouchClient.TryParseIpv4(host, out string h) && _userStoppedHosts.Contains(h)) {
                    return true;
                }
                string? n = NormalizeBoardInstanceName(instanceName);
                return !string.IsNullOrWhiteSpace(n) && _userStoppedNames.Contains(n);
            }
        }

        /// <summary>
        /// Turns the session at this IPv4 into an endpoint, or returns null when the host does not
        /// parse or no session exists.
        /// </summary>
        private WifiMdnsEndpoint? TryRememberedEndpointForHost(string? host) {
            if (!WifiFdTouchClient.TryParseIpv4(host, out string ipv4)) {
                return null;
            }
            lock (_lock) {
                if (_sessions.TryGetValue(ipv4, out WifiSession? session)) {
                    return ToEndpointUnlocked(session);
                }
            }
            return null;
        }

        // Callers hold _lock.
        private static WifiMdnsEndpoint ToEndpointUnlocked(WifiSession session) {
            string? name = NormalizeBoardInstanceName(session.InstanceName);
            // The remembered alias from a previous connection wins; otherwise a custom cached
            // product name is used.
            string? alias = session.LastDisplayAlias ?? TryWifiDisplayAlias(session.Cached?.ProductName);
            int? rssi = session.Cached?.WifiRssiDbm ?? session.LastRssi;
            return new WifiMdnsEndpoint {
                InstanceName = name ?? string.Empty,
                Alias = alias,
                Host = session.Host,
                Port = session.Port > 0 ? session.Port : DefaultPort,
                RssiDbm = rssi,
            };
        }

        /// <summary>
        /// Used when a live session has no cache yet; it names the board by instance name or host
        /// and carries no RSSI or verification.
        /// </summary>
        private static HidDeviceInfo NewPlaceholder(WifiSession session) {
            return new HidDeviceInfo {
                DevicePath = session.Path,
                ProductName = string.IsNullOrWhiteSpace(session.InstanceName)
                    ? session.Host
                    : session.InstanceName,
                VendorId = 0x1101,
                ProductId = 0x0060,
                IsConnected = true,
            };
        }

        /// <summary>
        /// Returns null rather than throwing when the client is gone or the send fails, so callers
        /// only need to check for null.
        /// </summary>
        private static byte[]? SendOn(WifiSession session, byte[] command, int timeoutMs) {
            WifiFdTouchClient? client = session.Client;
            if (client?.IsConnected != true) {
                return null;
            }
            try {
                return client.SendCommand(command, timeoutMs);
            } catch (Exception ex) {
                WifiDebugLogger.LogException("SendFd", ex);
                return null;
            }
        }

        /// <summary>
        /// Dispose exceptions are logged and swallowed so teardown and rebind can go on.
        /// </summary>
        private static void DisposeClient(WifiFdTouchClient client) {
            try {
                client.Dispose();
            } catch (Exception ex) {
                WifiDebugLogger.LogException("DisposeClient", ex);
            }
        }

        /// <summary>
        /// A still-connected client is sent the session-end command with a 400 ms wait before being
        /// disposed. A missing ack or an exception is logged, and the client is disposed either
        /// way.
        /// </summary>
        private static async Task ReleaseClientAsync(WifiFdTouchClient client) {
            if (client.IsConnected) {
                try {
                    byte[] endCmd = HidFdCommandProtocol.BuildWifiTcpSessionEnd();
                    byte[]? endAck = await client.SendCommandAsync(endCmd, 400).ConfigureAwait(false);
                    WifiDebugLogger.Log(endAck != null ? "TearDown A9 0A op06 ack OK" : "TearDown A9 0A op06 no ack (closing anyway)");
                } catch (Exception ex) {
                    WifiDebugLogger.LogException("TearDown A9 0A op06", ex);
                }
            }
            DisposeClient(client);
        }

        private static bool TryHostFromPath(string? path, out string host, out int port) {
            host = string.Empty;
            port = DefaultPort;
            if (!IsWifiDevicePath(path)) {
                return false;
            }
            string rest = path![DevicePathPrefix.Length..];
            int colon = rest.LastIndexOf(':');
            if (colon <= 0) {
                return false;
            }
            if (!WifiFdTouchClient.TryParseIpv4(rest[..colon], out host)) {
                return false;
            }
            if (!int.TryParse(rest.AsSpan(colon + 1), out port) || port <= 0) {
                port = DefaultPort;
            }
            return true;
        }

        /// <summary>
        /// A null reply, an unparsable reply or an exception all return false with empty SSID, not
        /// connected and RSSI 0.
        /// </summary>
        private static bool TryQueryWifiStatus(WifiFdTouchClient client, out string ssid, out bool connected, out int rssi) {
            ssid = string.Empty;
            connected = false;
            rssi = 0;
            try {
                byte[] query = HidFdCommandProtocol.BuildWifiStatusQuery();
                byte[]? reply = client.SendCommand(query, 1500);
                if (reply == null || !HidFdCommandProtocol.TryParseWifiStatusResponse(query, reply, out WifiBoardStatus status)) {
                    WifiDebugLogger.Log("WifiSsid miss");
                    return false;
                }
                ssid = status.Ssid ?? string.Empty;
                connected = status.Connected;
                rssi = status.RssiDbm;
                return true;
            } catch (Exception ex) {
                WifiDebugLogger.LogException("WifiSsid", ex);
                return false;
            }
        }

        /// <summary>
        /// Null arguments keep the current value. The SSID needs the separate updateWifiSsid flag
        /// so that a caller can set it to null or empty explicitly, and VersionNumber is carried
        /// over unchanged.
        /// </summary>
        private static HidDeviceInfo CloneCached(
            HidDeviceInfo cur,
            int? wifiRssi = null,
            bool? suppress = null,
            WbCollaborativeInfo? collab = null,
            string? productName = null,
            string? wifiSsid = null,
            bool updateWifiSsid = false) {
            return new HidDeviceInfo {
                DevicePath = cur.DevicePath,
                ProductName = productName ?? cur.ProductName,
                VendorId = cur.VendorId,
                ProductId = cur.ProductId,
                VersionNumber = cur.VersionNumber,
                IsConnected = cur.IsConnected,
                WidthMm = cur.WidthMm,
                HeightMm = cur.HeightMm,
                Checksum = cur.Checksum,
                FirmwareChecksum = cur.FirmwareChecksum,
                WifiRssiDbm = wifiRssi ?? cur.WifiRssiDbm,
                WifiSsid = updateWifiSsid ? wifiSsid : cur.WifiSsid,
                SuppressTouchAsUsbDuplicate = suppress ?? cur.SuppressTouchAsUsbDuplicate,
                DeviceDesc = cur.DeviceDesc,
                HardwareVerified = cur.HardwareVerified,
                CollaborativeInfo = collab ?? cur.CollaborativeInfo,
            };
        }

        /// <summary>
        /// Holds one board's state, live or ghost. Suppress, VerifyInFlight, LinkProbeInFlight and
        /// AutoReconnectScheduled are 0/1 flags switched with Interlocked or Volatile.
        /// LastTouchTick holds the Environment.TickCount64 value of the last frame, with 0 meaning
        /// none. The remaining fields are guarded by _lock.
        /// </summary>
        private sealed class WifiSession {
            public string Path = string.Empty;
            public int DeviceIndex = -1;
            public string Host = string.Empty;
            public int Port = DefaultPort;
            public WifiFdTouchClient? Client;
            public HidDeviceInfo? Cached;
            public int Suppress;
            public int VerifyInFlight;
            public int LinkProbeInFlight;
            public long LastTouchTick;
            public int AutoReconnectScheduled;
            public string? InstanceName;
            public string? LastDisplayAlias;
            public bool BoardAliasKnown;
            public string? BoardAlias;
            public int? LastRssi;
            public Action<HidTouchFrame>? TouchHandler;
            public Action<byte>? ShortcutHandler;
            public Action? DisconnectHandler;
        }

        /// <summary>
        /// Describes one live board for listing. Status holds the parsed reply only when StatusOk
        /// is true; otherwise it is the default value.
        /// </summary>
        internal readonly record struct LiveWifiBoard(
            string Host,
            int Port,
            string? InstanceName,
            string? Alias,
            int? RssiDbm,
            bool StatusOk,
            WifiBoardStatus Status);
    }
}
