/*
 * Watches for "_xsboard._tcp" services in the "local" domain through the Windows device watcher
 * and keeps one endpoint per device id in a shared dictionary. It raises EndpointReady each time
 * an entry with an IPv4 host is added or updated. A single static watcher is created, swapped and
 * detached under Gate, and starting or restarting is routed to the WPF dispatcher thread when one
 * exists. Callers read results through SnapshotIpv4, TryMatch or WaitForAsync. WaitForAsync
 * subscribes to EndpointReady for a bounded wait and then returns the deduplicated IPv4 snapshot.
 * Entries without an address stay cached so that a later update can fill it in.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Windows.Devices.Enumeration;

namespace CalmeFen.HidDevice
{
    /// <summary>
    /// 系统自带的 DNS-SD watcher，与进程内 <see cref="WifiMdnsBrowser"/> 互补：
    /// 多一条枚举通道，只对外发布 IPv4 端点。
    /// </summary>
    internal static class WifiWindowsDnssdBrowser
    {
        /// <summary>
        /// Keys read back from each watcher result; these strings are repeated in PropertyKeys, so
        /// a change here must be made there too or the value will never be requested.
        /// </summary>
        private const string HostNameProperty = "System.Devices.Dnssd.HostName";
        private const string ServiceNameProperty = "System.Devices.Dnssd.ServiceName";
        private const string InstanceNameProperty = "System.Devices.Dnssd.InstanceName";
        private const string IpAddressProperty = "System.Devices.IpAddress";
        private const string PortNumberProperty = "System.Devices.Dnssd.PortNumber";
        private const string TextAttributesProperty = "System.Devices.Dnssd.TextAttributes";

        /// <summary>
        /// Inserted into the AQS filter in StartCore as the AepService protocol id.
        /// </summary>
        private static readonly Guid DnsSdProtocol = new Guid("4526e8c1-8aac-4153-9b16-55e86ada0e54");

        /// <summary>
        /// Properties the watcher is asked to return; any key read by the parsing helpers must
        /// appear here, or it is absent from info.Properties and the update properties.
        /// </summary>
        private static readonly string[] PropertyKeys =
        [
            "System.Devices.Dnssd.HostName",
            "System.Devices.Dnssd.ServiceName",
            "System.Devices.Dnssd.InstanceName",
            "System.Devices.IpAddress",
            "System.Devices.Dnssd.PortNumber",
            "System.Devices.Dnssd.TextAttributes",
        ];

        /// <summary>
        /// Serializes creating, detaching and replacing Watcher; ById is a concurrent dictionary
        /// and is read and written without this lock.
        /// </summary>
        private static readonly object Gate = new();
        /// <summary>
        /// Keyed by DeviceInformation.Id with ordinal comparison; a value may have an empty Host
        /// until an update supplies an IPv4 address.
        /// </summary>
        private static readonly ConcurrentDictionary<string, WifiMdnsEndpoint> ById =
            new(StringComparer.Ordinal);
        /// <summary>
        /// Null when stopped or detached; only touched under Gate.
        /// </summary>
        private static DeviceWatcher? Watcher;

        /// <summary>
        /// Raised from the watcher's event thread, only for endpoints whose Host parses as IPv4,
        /// with Host already normalized.
        /// </summary>
        public static event Action<WifiMdnsEndpoint>? EndpointReady;

        /// <summary>
        /// Does not wait when called off the dispatcher thread, because RunOnSta then uses
        /// BeginInvoke, so the watcher may not exist yet when this returns.
        /// </summary>
        public static void EnsureStarted()
        {
            RunOnSta(() =>
            {
                lock (Gate)
                {
                    // A watcher in Started or EnumerationCompleted is kept; any other status leads
                    // to detaching it and creating a new one.
                    if (IsRunning())
                        return;
                    // Only unhooks the stale watcher's handlers and drops the reference; it is not
                    // stopped here.
                    DetachWatcherUnlocked();
                    StartCore();
                }
            });
        }

        /// <summary>
        /// Detaches under the lock but calls Stop outside it; the cache is cleared on both paths,
        /// even if Stop throws.
        /// </summary>
        public static void Stop()
        {
            DeviceWatcher? w;
            lock (Gate)
            {
                w = Watcher;
                DetachWatcherUnlocked();
            }
            if (w == null)
            {
                ById.Clear();
                WifiDebugLogger.Log("mdns winrt watcher stopped");
                return;
            }
            try
            {
                // Stop is called only in the two running statuses, and its exceptions are
                // swallowed so that clearing still happens.
                if (w.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted)
                    w.Stop();
            }
            catch
            {
                // ignore
            }
            ById.Clear();
            WifiDebugLogger.Log("mdns winrt watcher stopped");
        }

        public static IReadOnlyList<WifiMdnsEndpoint> SnapshotIpv4()
        {
            return ById.Values
                .Where(e => WifiFdTouchClient.TryParseIpv4(e.Host, out _))
                .GroupBy(e => e.Host, StringComparer.OrdinalIgnoreCase)
                .Select(g => g.First())
                .OrderBy(e => e.InstanceName, StringComparer.OrdinalIgnoreCase)
                .ToList();
        }

        /// <summary>
        /// Compares normalized IPv4 strings, so every cached id with that address is dropped; input
        /// that is not IPv4 does nothing, and removing while enumerating a ConcurrentDictionary is
        /// permitted.
        /// </summary>
        public static void ForgetHost(string host)
        {
            if (!WifiFdTouchClient.TryParseIpv4(host, out var ip))
                return;
            foreach (var kv in ById)
            {
                if (!WifiFdTouchClient.TryParseIpv4(kv.Value.Host, out var v))
                    continue;
                if (v.Equals(ip, StringComparison.OrdinalIgnoreCase))
                    ById.TryRemove(kv.Key, out _);
            }
        }

        /// <summary>
        /// Returns null for a blank name; otherwise matching over the current IPv4 snapshot is left
        /// to WifiMdnsBrowser.TryMatchInstance.
        /// </summary>
        public static WifiMdnsEndpoint? TryMatch(string? instanceName)
        {
            var logical = WifiDeviceManager.NormalizeBoardInstanceName(instanceName);
            if (string.IsNullOrWhiteSpace(logical))
                return null;
            return WifiMdnsBrowser.TryMatchInstance(SnapshotIpv4(), logical);
        }

        /// <summary>
        /// Unlike EnsureStarted, this blocks through Dispatcher.Invoke until RestartCore has run,
        /// so the log line follows a completed restart.
        /// </summary>
        public static void Restart()
        {
            RunOnSta(RestartCore, wait: true);
            WifiDebugLogger.Log("mdns winrt watcher restarted");
        }

        public static async Task<IReadOnlyList<WifiMdnsEndpoint>> WaitForAsync(
            TimeSpan duration,
            string? preferInstanceName,
            CancellationToken cancellationToken = default,
            bool rescan = false)
        {
            if (rescan)
                Restart();
            else
                EnsureStarted();

            var prefer = WifiDeviceManager.NormalizeBoardInstanceName(preferInstanceName);
            // The wait is bounded to 800..15000 ms; for example 300 ms becomes 800 and 60 s
            // becomes 15000.
            var ms = Math.Clamp((int)duration.TotalMilliseconds, 800, 15000);
            WifiDebugLogger.Log($"mdns winrt wait {ms}ms prefer={prefer ?? "-"} rescan={rescan}");

            // Fast path without subscribing, used when the preferred instance is already cached;
            // it is skipped on rescan because RestartCore has just cleared the cache.
            if (!rescan && prefer != null && TryMatch(prefer) != null)
                return SnapshotIpv4();

            // Continuations run asynchronously so that TrySetResult from the watcher thread does
            // not run the awaiting code inline on that thread.
            var ready = new TaskCompletionSource<bool>(TaskCreationOptions.RunContinuationsAsynchronously);
            // With no preference, any IPv4 endpoint completes the wait; otherwise only an exact
            // case-insensitive InstanceName match does, which is stricter than TryMatch.
            void OnReady(WifiMdnsEndpoint ep)
            {
                if (!WifiFdTouchClient.TryParseIpv4(ep.Host, out _))
                    return;
                if (prefer == null || ep.InstanceName.Equals(prefer, StringComparison.OrdinalIgnoreCase))
                    ready.TrySetResult(true);
            }

            // The handler is subscribed before the cache is checked again at the next step, so an
            // endpoint published between the first check and the subscription is not missed.
            EndpointReady += OnReady;
            try
            {
                // On rescan the full interval is always waited and ready is unused; cancellation
                // surfaces from Task.Delay and is caught below.
                if (rescan)
                {
                    // 强制重启后旧缓存无意义；完整等一轮 watcher 再返回
                    await Task.Delay(ms, cancellationToken).ConfigureAwait(false);
                }
                else
                {
                    if (prefer != null && TryMatch(prefer) != null)
                        ready.TrySetResult(true);
                    else if (prefer == null && SnapshotIpv4().Count > 0)
                        ready.TrySetResult(true);

                    // The delay ignores the token, so a canceled caller still waits until ready or
                    // timeout; cancellation is only checked afterwards.
                    await Task.WhenAny(ready.Task, Task.Delay(ms, CancellationToken.None))
                        .ConfigureAwait(false);

                    cancellationToken.ThrowIfCancellationRequested();
                }
            }
            catch (OperationCanceledException)
            {
                // Cancellation is logged and swallowed, and the current snapshot is still
                // returned.
                WifiDebugLogger.Log("mdns winrt wait canceled");
            }
            finally
            {
                // Always unsubscribed, so completed or abandoned waits leave no handler on the
                // static event.
                EndpointReady -= OnReady;
            }

            // Returned whether or not ready completed, so the list can be empty after a timeout.
            var list = SnapshotIpv4();
            WifiDebugLogger.Log($"mdns winrt wait done out={list.Count}");
            return list;
        }

        /// <summary>
        /// The caller must hold Gate; this only removes handlers and clears the field, and stopping
        /// the watcher is left to the caller.
        /// </summary>
        private static void DetachWatcherUnlocked()
        {
            if (Watcher == null)
                return;
            try
            {
                Watcher.Added -= OnAdded;
                Watcher.Updated -= OnUpdated;
                Watcher.Removed -= OnRemoved;
                Watcher.EnumerationCompleted -= OnEnumerationCompleted;
            }
            catch
            {
                // ignore
            }
            Watcher = null;
        }

        private static bool IsRunning()
        {
            if (Watcher == null)
                return false;
            return Watcher.Status is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted;
        }

        /// <summary>
        /// The lock is released while the previous watcher is stopped, then taken again to clear
        /// and start. Unlike Stop, the Stopping status also triggers a Stop call here.
        /// </summary>
        private static void RestartCore()
        {
            DeviceWatcher? previous;
            lock (Gate)
            {
                previous = Watcher;
                DetachWatcherUnlocked();
            }
            if (previous != null)
            {
                try
                {
                    var st = previous.Status;
                    if (st is DeviceWatcherStatus.Started or DeviceWatcherStatus.EnumerationCompleted or DeviceWatcherStatus.Stopping)
                        previous.Stop();
                }
                catch
                {
                    // ignore
                }
            }

            lock (Gate)
            {
                ById.Clear();
                StartCore();
            }
        }

        /// <summary>
        /// Runs the action through the WPF dispatcher when an application exists and the caller is
        /// off its thread; otherwise, including when no Application exists, it runs inline.
        /// </summary>
        private static void RunOnSta(Action action, bool wait = false)
        {
            var dispatcher = Application.Current?.Dispatcher;
            if (dispatcher != null && !dispatcher.CheckAccess())
            {
                if (wait)
                    dispatcher.Invoke(action);
                else
                    dispatcher.BeginInvoke(action);
                return;
            }
            action();
        }

        /// <summary>
        /// The caller holds Gate. Handlers are attached before Start so that the first Added events
        /// are not lost. The cache is cleared so that entries from an earlier watcher are not mixed
        /// in.
        /// </summary>
        private static void StartCore()
        {
            ById.Clear();
            var aqs = "System.Devices.AepService.ProtocolId:={" + DnsSdProtocol + "} AND " +
                      "System.Devices.Dnssd.Domain:=\"local\" AND " +
                      "System.Devices.Dnssd.ServiceName:=\"_xsboard._tcp\"";

            var w = DeviceInformation.CreateWatcher(
                aqs,
                PropertyKeys,
                DeviceInformationKind.AssociationEndpointService);

            w.Added += OnAdded;
            w.Updated += OnUpdated;
            w.Removed += OnRemoved;
            w.EnumerationCompleted += OnEnumerationCompleted;
            Watcher = w;
            w.Start();
            WifiDebugLogger.Log("mdns winrt watcher started");
        }

        /// <summary>
        /// requireIp is false, so address-less entries are cached and can later be completed by
        /// OnUpdated; only entries with an IPv4 host are published.
        /// </summary>
        private static void OnAdded(DeviceWatcher sender, DeviceInformation info)
        {
            try
            {
                var ep = TryBuildEndpoint(info, info.Properties, requireIp: false);
                if (ep == null)
                    return;
                ById[info.Id] = ep;
                if (!WifiFdTouchClient.TryParseIpv4(ep.Host, out _))
                {
                    WifiDebugLogger.Log($"mdns winrt added no-ip inst={ep.InstanceName}");
                    return;
                }
                PublishIfIpv4(ep, "hit");
            }
            catch (Exception ex)
            {
                WifiDebugLogger.Log($"mdns winrt added fail {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// For an unknown id, the entry is built from the update's properties alone, with no
        /// DeviceInformation.Name fallback. For a known id, the update is merged, and fields
        /// missing from the update keep their cached values.
        /// </summary>
        private static void OnUpdated(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            try
            {
                if (update?.Id == null)
                    return;
                if (!ById.TryGetValue(update.Id, out var existing))
                    existing = TryBuildFromProps(update.Properties);
                else
                    existing = TryMergeUpdate(existing, update);
                if (existing == null)
                    return;
                ById[update.Id] = existing;
                PublishIfIpv4(existing, "upd");
            }
            catch (Exception ex)
            {
                WifiDebugLogger.Log($"mdns winrt updated fail {ex.GetType().Name}");
            }
        }

        /// <summary>
        /// Removal raises no event; waiters only see it through later snapshots.
        /// </summary>
        private static void OnRemoved(DeviceWatcher sender, DeviceInformationUpdate update)
        {
            if (update?.Id == null)
                return;
            ById.TryRemove(update.Id, out _);
        }

        private static void OnEnumerationCompleted(DeviceWatcher sender, object args)
        {
            WifiDebugLogger.Log($"mdns winrt enum done n={ById.Count} ipv4={SnapshotIpv4().Count}");
        }

        /// <summary>
        /// When TryParseIpv4 yields a different string than Host, a copy with the normalized host
        /// is published, while the cached entry keeps the original text.
        /// </summary>
        private static void PublishIfIpv4(WifiMdnsEndpoint ep, string tag)
        {
            if (!WifiFdTouchClient.TryParseIpv4(ep.Host, out var ip))
                return;
            if (!string.Equals(ep.Host, ip, StringComparison.Ordinal))
                ep = new WifiMdnsEndpoint
                {
                    InstanceName = ep.InstanceName,
                    Alias = ep.Alias,
                    Host = ip,
                    Port = ep.Port,
                    RssiDbm = ep.RssiDbm,
                };
            WifiDebugLogger.Log($"mdns winrt {tag} {ep.InstanceName} alias={ep.Alias ?? "-"} {ep.Host}:{ep.Port}");
            EndpointReady?.Invoke(ep);
        }

        /// <summary>
        /// Each field falls back to the cached value. Null is returned when neither side has a
        /// host, and then the cached entry is left unchanged. A port of 0 or less becomes
        /// DefaultPort.
        /// </summary>
        private static WifiMdnsEndpoint? TryMergeUpdate(WifiMdnsEndpoint old, DeviceInformationUpdate update)
        {
            var host = FirstIpv4(GetStringArray(update.Properties, IpAddressProperty)) ?? old.Host;
            var port = ReadPort(update.Properties) ?? old.Port;
            var instance = NormalizeInstance(GetString(update.Properties, InstanceNameProperty) ?? old.InstanceName);
            var alias = ReadAlias(update.Properties) ?? old.Alias;
            if (string.IsNullOrWhiteSpace(host))
                return null;
            return new WifiMdnsEndpoint
            {
                InstanceName = instance,
                Alias = alias,
                Host = host,
                Port = port > 0 ? port : WifiFdTouchClient.DefaultPort,
                RssiDbm = old.RssiDbm,
            };
        }

        /// <summary>
        /// Returns null only when both instance and host are blank; Host is an empty string when no
        /// IPv4 address is present.
        /// </summary>
        private static WifiMdnsEndpoint? TryBuildFromProps(IReadOnlyDictionary<string, object?> props)
        {
            var host = FirstIpv4(GetStringArray(props, IpAddressProperty));
            var instance = NormalizeInstance(GetString(props, InstanceNameProperty));
            if (string.IsNullOrWhiteSpace(instance) && string.IsNullOrWhiteSpace(host))
                return null;
            var port = ReadPort(props) ?? WifiFdTouchClient.DefaultPort;
            return new WifiMdnsEndpoint
            {
                InstanceName = instance,
                Alias = ReadAlias(props),
                Host = host ?? string.Empty,
                Port = port > 0 ? port : WifiFdTouchClient.DefaultPort,
            };
        }

        /// <summary>
        /// Same as TryBuildFromProps, but the instance falls back to DeviceInformation.Name, and
        /// requireIp can reject address-less results.
        /// </summary>
        private static WifiMdnsEndpoint? TryBuildEndpoint(DeviceInformation info, IReadOnlyDictionary<string, object?>? properties, bool requireIp)
        {
            var props = properties ?? info.Properties;
            var host = FirstIpv4(GetStringArray(props, IpAddressProperty));
            if (requireIp && string.IsNullOrWhiteSpace(host))
                return null;
            var instance = NormalizeInstance(GetString(props, InstanceNameProperty) ?? info.Name);
            if (string.IsNullOrWhiteSpace(instance) && string.IsNullOrWhiteSpace(host))
                return null;
            var port = ReadPort(props) ?? WifiFdTouchClient.DefaultPort;
            return new WifiMdnsEndpoint
            {
                InstanceName = instance,
                Alias = ReadAlias(props),
                Host = host ?? string.Empty,
                Port = port > 0 ? port : WifiFdTouchClient.DefaultPort,
            };
        }

        /// <summary>
        /// For example, "Board-1._xsboard._tcp.local" loses ".local", is cut before
        /// "._xsboard._tcp" to "Board-1", then passes through WifiDeviceManager normalization, with
        /// the trimmed text kept if that returns null. A name starting with the service suffix (dot
        /// 0) is not cut.
        /// </summary>
        private static string NormalizeInstance(string? raw)
        {
            var x = (raw ?? string.Empty).Trim();
            if (x.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
                x = x[..^".local".Length].TrimEnd('.');
            var dot = x.IndexOf("._xsboard._tcp", StringComparison.OrdinalIgnoreCase);
            if (dot > 0)
                x = x[..dot];
            return WifiDeviceManager.NormalizeBoardInstanceName(x) ?? x;
        }

        /// <summary>
        /// Scans TXT entries of the form key=value and returns the first non-blank value whose key
        /// is "alias", ignoring case; entries without '=' or starting with it are skipped.
        /// </summary>
        private static string? ReadAlias(IReadOnlyDictionary<string, object?> props)
        {
            foreach (var line in GetStringArray(props, TextAttributesProperty))
            {
                var eq = line.IndexOf('=');
                if (eq <= 0)
                    continue;
                if (line.AsSpan(0, eq).Trim().Equals("alias", StringComparison.OrdinalIgnoreCase))
                {
                    var a = line[(eq + 1)..].Trim();
                    if (!string.IsNullOrWhiteSpace(a))
                        return a;
                }
            }
            return null;
        }

        /// <summary>
        /// Accepts a ushort, a uint up to 65535, a positive int up to 65535, or parsable text in
        /// 1..65535; a ushort or uint of 0 passes through and callers replace it with DefaultPort.
        /// </summary>
        private static int? ReadPort(IReadOnlyDictionary<string, object?> props)
        {
            if (!props.TryGetValue(PortNumberProperty, out var o) || o == null)
                return null;
            if (o is ushort u)
                return u;
            if (o is uint ui && ui <= 65535)
                return (int)ui;
            if (o is int ii && ii > 0 && ii <= 65535)
                return ii;
            return int.TryParse(o.ToString(), out var p) && p > 0 && p <= 65535 ? p : null;
        }

        /// <summary>
        /// Blank values, whether strings or ToString results, are treated as missing.
        /// </summary>
        private static string? GetString(IReadOnlyDictionary<string, object?> props, string key)
        {
            if (!props.TryGetValue(key, out var o) || o == null)
                return null;
            if (o is string s)
                return string.IsNullOrWhiteSpace(s) ? null : s;
            var t = o.ToString();
            return string.IsNullOrWhiteSpace(t) ? null : t;
        }

        /// <summary>
        /// A string[] is returned as is and a single string is wrapped. Other enumerables are
        /// flattened through ToString, dropping null and empty items. Anything else yields an empty
        /// array.
        /// </summary>
        private static string[] GetStringArray(IReadOnlyDictionary<string, object?> props, string key)
        {
            if (!props.TryGetValue(key, out var o) || o == null)
                return Array.Empty<string>();
            if (o is string[] arr)
                return arr;
            if (o is string s)
                return new[] { s };
            if (o is System.Collections.IEnumerable en)
            {
                var list = new List<string>();
                foreach (var item in en)
                {
                    if (item is string str)
                        list.Add(str);
                    else if (item != null)
                    {
                        var t = item.ToString() ?? string.Empty;
                        if (t.Length > 0)
                            list.Add(t);
                    }
                }
                return list.ToArray();
            }
            return Array.Empty<string>();
        }

        /// <summary>
        /// Returns the first non-loopback IPv4 address in list order, in canonical dotted form;
        /// IPv6 entries are skipped.
        /// </summary>
        private static string? FirstIpv4(string[] addrs)
        {
            foreach (var a in addrs)
            {
                if (IPAddress.TryParse(a, out var ip) &&
                    ip.AddressFamily == AddressFamily.InterNetwork &&
                    !IPAddress.IsLoopback(ip))
                    return ip.ToString();
            }
            return null;
        }
    }
}
