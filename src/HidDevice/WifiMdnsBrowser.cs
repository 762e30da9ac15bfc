/*
 * Discovers boards that advertise the _xsboard._tcp service on the local network and turns the
 * answers into host and port endpoints. BrowseAsync lets only one browse run at a time and asks
 * the WinRT DNS-SD browser first. If that returns nothing usable and stale results are allowed, it
 * returns the cached LastLanBoards list, and only when that cache is empty does it run a Makaretu
 * multicast browse alongside raw PTR probes sent from ephemeral-port sockets. The library event
 * handlers and the raw wire parser both fill one set of per-browse dictionaries, which RebuildMap
 * joins into endpoints. LastLanBoards and EmptyLiveStreak are static state shared by all browses,
 * and single names are resolved through the DNS-SD API and then through system name resolution.
 */
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using Makaretu.Dns;

namespace CalmeFen.HidDevice;

/// <summary>
/// mDNS / DNS-SD browse for boards: WinRT DNS-SD first, then Makaretu multicast
/// plus ephemeral-port PTR probes. Fallback for single names: getaddrinfo.
/// </summary>
public static class WifiMdnsBrowser
{
    /// <summary>
    /// Query names and the "._xsboard._tcp" marker used by IsOurServiceInstanceName and
    /// StripServiceSuffix are both built from this value.
    /// </summary>
    public const string ServiceType = "_xsboard._tcp";

    /// <summary>Last real mDNS/DNS-SD answers — kept when a re-browse returns empty.</summary>
    public static IReadOnlyList<WifiMdnsEndpoint> LastLanBoards { get; private set; } = Array.Empty<WifiMdnsEndpoint>();

    /// <summary>
    /// Counts Makaretu browses in a row that found nothing while the stale cache was allowed. Any
    /// non-empty result resets it to zero. When it reaches 2 the cache is cleared, so the first
    /// empty browse still replays the cache and the second one empties it.
    /// </summary>
    private static int EmptyLiveStreak;
    /// <summary>
    /// One slot, so overlapping BrowseAsync callers wait their turn and their updates to
    /// LastLanBoards and EmptyLiveStreak do not interleave.
    /// </summary>
    private static readonly SemaphoreSlim BrowseGate = new(1, 1);

    /// <summary>
    /// Fully qualified name for the PTR browse query, "_xsboard._tcp.local".
    /// </summary>
    private static readonly DomainName ServiceFqdn = new(ServiceType + ".local");

    /// <summary>
    /// Inserts or upgrades the entry for ep.Host in a map the caller owns. An existing entry is
    /// replaced only when it has no instance name and ep has one. Otherwise the first entry for a
    /// host stays and later ones are ignored. Blank hosts are dropped. When an entry is replaced,
    /// each field takes ep's value and falls back to the existing one, so partial answers add up.
    /// </summary>
    public static void MergeByHost(
        IDictionary<string, WifiMdnsEndpoint> byHost,
        WifiMdnsEndpoint ep)
    {
        if (string.IsNullOrWhiteSpace(ep.Host))
            return;

        if (!byHost.TryGetValue(ep.Host, out var existing) ||
            (string.IsNullOrWhiteSpace(existing.InstanceName) &&
             !string.IsNullOrWhiteSpace(ep.InstanceName)))
        {
            // A source that sets AliasKnown is authoritative even when its alias is blank; a blank
            // alias becomes null, meaning "known to have none". Failing that, an existing known
            // alias is kept. Only when neither side is known does a non-blank alias from either
            // side pass through, with AliasKnown false. Example: existing {Alias="Desk",
            // AliasKnown=true} and ep {Alias="", AliasKnown=false} give "Desk" with AliasKnown
            // true.
            string? alias;
            bool aliasKnown;
            if (ep.AliasKnown)
            {
                alias = string.IsNullOrWhiteSpace(ep.Alias) ? null : ep.Alias;
                aliasKnown = true;
            }
            else if (existing?.AliasKnown == true)
            {
                alias = string.IsNullOrWhiteSpace(existing.Alias) ? null : existing.Alias;
                aliasKnown = true;
            }
            else
            {
                alias = string.IsNullOrWhiteSpace(ep.Alias) ? existing?.Alias : ep.Alias;
                aliasKnown = false;
            }

            // Port falls back from ep to the existing entry and then to DefaultPort; for example,
            // ep.Port 0 with no existing entry gives DefaultPort. Nullable readings use ?? so a
            // null in ep keeps the older RSSI or ping result.
            byHost[ep.Host] = new WifiMdnsEndpoint
            {
                InstanceName = string.IsNullOrWhiteSpace(ep.InstanceName)
                    ? existing?.InstanceName ?? string.Empty
                    : ep.InstanceName,
                Alias = alias,
                AliasKnown = aliasKnown,
                Host = ep.Host,
                Port = ep.Port > 0 ? ep.Port : existing?.Port ?? WifiFdTouchClient.DefaultPort,
                RssiDbm = ep.RssiDbm ?? existing?.RssiDbm,
                Ssid = string.IsNullOrWhiteSpace(ep.Ssid) ? existing?.Ssid : ep.Ssid,
                PingOk = ep.PingOk ?? existing?.PingOk,
            };
        }
    }

    /// <summary>
    /// Returns the first endpoint whose InstanceName equals the normalized expected name, ignoring
    /// case. Returns null for an empty list, a blank name or no match. Only the expected side is
    /// normalized; each endpoint's InstanceName is compared as stored.
    /// </summary>
    public static WifiMdnsEndpoint? TryMatchInstance(
        IReadOnlyList<WifiMdnsEndpoint> found,
        string? expectedInstanceName)
    {
        if (found.Count == 0)
            return null;

        var expected = WifiDeviceManager.NormalizeBoardInstanceName(expectedInstanceName);
        if (string.IsNullOrWhiteSpace(expected))
            return null;

        foreach (var ep in found)
        {
            if (string.Equals(ep.InstanceName, expected, StringComparison.OrdinalIgnoreCase))
                return ep;
        }

        return null;
    }

    /// <summary>
    /// Resolves one board in two stages. A DNS-SD API answer is accepted only if its Host parses as
    /// IPv4, and the parsed text replaces Host. Any exception from the API is logged and swallowed
    /// so that the getaddrinfo stage still runs. The fallback endpoint carries DefaultPort and no
    /// alias or RSSI.
    /// </summary>
    public static async Task<WifiMdnsEndpoint?> TryResolveNamedBoardAsync(
        string? instanceName,
        int timeoutMs = 2500,
        CancellationToken cancellationToken = default)
    {
        var name = WifiDeviceManager.NormalizeBoardInstanceName(instanceName);
        if (string.IsNullOrWhiteSpace(name))
            return null;

        try
        {
            var dnsSd = await WifiWindowsDnsApi
                .TryResolveNamedBoardAsync(name, timeoutMs, cancellationToken)
                .ConfigureAwait(false);
            if (dnsSd != null && WifiFdTouchClient.TryParseIpv4(dnsSd.Host, out var hostFromApi))
            {
                // If the API gave no instance name, the requested name is filled in. A rebuilt
                // endpoint copies only InstanceName, Alias, Host, Port and RssiDbm; other
                // properties are not carried over.
                if (string.IsNullOrWhiteSpace(dnsSd.InstanceName))
                {
                    dnsSd = new WifiMdnsEndpoint
                    {
                        InstanceName = name,
                        Alias = dnsSd.Alias,
                        Host = hostFromApi,
                        Port = dnsSd.Port > 0 ? dnsSd.Port : WifiFdTouchClient.DefaultPort,
                        RssiDbm = dnsSd.RssiDbm,
                    };
                }
                else if (!string.Equals(dnsSd.Host, hostFromApi, StringComparison.Ordinal))
                {
                    // Rebuilt so that Host holds the form TryParseIpv4 produced rather than the
                    // raw string the API returned.
                    dnsSd = new WifiMdnsEndpoint
                    {
                        InstanceName = dnsSd.InstanceName,
                        Alias = dnsSd.Alias,
                        Host = hostFromApi,
                        Port = dnsSd.Port > 0 ? dnsSd.Port : WifiFdTouchClient.DefaultPort,
                        RssiDbm = dnsSd.RssiDbm,
                    };
                }

                return dnsSd;
            }
        }
        catch (Exception ex)
        {
            WifiDebugLogger.Log("dns-sd named fail " + ex.GetType().Name + ": " + ex.Message);
        }

        // Reached when the API threw, returned null, or returned a host that is not IPv4. The same
        // name and timeout then go through system name resolution.
        var hostOnly = await TryResolveInstanceHostAsync(name, timeoutMs, cancellationToken)
            .ConfigureAwait(false);
        return WifiFdTouchClient.TryParseIpv4(hostOnly, out var gai)
            ? new WifiMdnsEndpoint { InstanceName = name, Host = gai, Port = WifiFdTouchClient.DefaultPort }
            : null;
    }

    /// <summary>
    /// Appends ".local" unless it is already there, so "board1" becomes "board1.local", and returns
    /// the first IPv4 address as text, or null. Dns.GetHostAddressesAsync is given no timeout here,
    /// so it races a delay of at least 200 ms. On a timeout the lookup keeps running and is handed
    /// to ObserveAbandonedDns. Every failure is logged and yields null.
    /// </summary>
    public static async Task<string?> TryResolveInstanceHostAsync(
        string? instanceName,
        int timeoutMs = 2000,
        CancellationToken cancellationToken = default)
    {
        var name = WifiDeviceManager.NormalizeBoardInstanceName(instanceName);
        if (string.IsNullOrWhiteSpace(name))
            return null;

        var host = name.EndsWith(".local", StringComparison.OrdinalIgnoreCase)
            ? name
            : name + ".local";

        try
        {
            var dnsTask = Dns.GetHostAddressesAsync(host);
            // If the token is canceled, the delay completes as canceled and still wins WhenAny.
            // That is handled as a timeout and returns null rather than throwing. A timeoutMs of
            // 50 still waits 200 ms.
            var completed = await Task.WhenAny(
                    dnsTask,
                    Task.Delay(Math.Max(200, timeoutMs), cancellationToken))
                .ConfigureAwait(false);
            if (completed != dnsTask)
            {
                ObserveAbandonedDns(dnsTask, host);
                WifiDebugLogger.Log("dns " + host + " timeout");
                return null;
            }

            var addrs = await dnsTask.ConfigureAwait(false);
            // An answer with only IPv6 addresses gives null.
            var ipv4 = addrs.FirstOrDefault(a => a.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork);
            if (ipv4 == null)
            {
                WifiDebugLogger.Log($"dns {host} no ipv4 n={addrs.Length}");
                return null;
            }
            WifiDebugLogger.Log($"dns {host} -> {ipv4}");
            return ipv4.ToString();
        }
        catch (Exception ex)
        {
            WifiDebugLogger.Log($"dns {host} fail {ex.GetType().Name}: {ex.Message}");
            return null;
        }
    }

    /// <summary>
    /// Reads Exception on a lookup that no one awaits any more, so a fault after abandonment is
    /// observed and logged instead of surfacing as an unobserved task exception. The host is passed
    /// as continuation state, which lets the lambda stay static.
    /// </summary>
    private static void ObserveAbandonedDns(Task task, string host)
    {
        if (task.IsCompleted)
        {
            _ = task.Exception;
            return;
        }
        task.ContinueWith(
            static (t, state) =>
            {
                _ = t.Exception;
                if (t.IsFaulted)
                    WifiDebugLogger.Log("dns " + state + " abandoned " + t.Exception?.GetBaseException().GetType().Name);
            },
            host,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    /// <summary>Drop cached-lan row when user deletes a tile (no fresh board will claim the name).</summary>
    public static void ForgetLanBoard(string? instanceName, string? host)
    {
        // Removes every cached row that matches either the normalized instance name or the trimmed
        // host, both ignoring case. A null argument disables that test. LastLanBoards is replaced
        // with a new list only when something was removed.
        var want = WifiDeviceManager.NormalizeBoardInstanceName(instanceName);
        var wantHost = string.IsNullOrWhiteSpace(host) ? null : host.Trim();
        var keep = new List<WifiMdnsEndpoint>();
        foreach (var ep in LastLanBoards)
        {
            var match =
                (want != null && ep.InstanceName.Equals(want, StringComparison.OrdinalIgnoreCase)) ||
                (wantHost != null && ep.Host.Equals(wantHost, StringComparison.OrdinalIgnoreCase));
            if (!match)
                keep.Add(ep);
        }
        if (keep.Count != LastLanBoards.Count)
            LastLanBoards = keep;
    }

    /// <summary>ICMP only.</summary>
    internal static async Task<bool> IsIpv4ReachableAsync(
        string? host,
        CancellationToken cancellationToken = default,
        int attempts = 2)
    {
        // A host that is not IPv4 returns false without sending a ping. Each attempt uses a fresh
        // Ping and waits at most 500 ms. Attempts below 1 become 1, so the default of 2 takes
        // about a second at most. Cancellation is rethrown; any other error counts as a miss.
        if (!WifiFdTouchClient.TryParseIpv4(host, out var ipv4))
            return false;

        if (attempts < 1)
            attempts = 1;

        // The text has already been checked by TryParseIpv4, so Parse receives a valid address.
        var addr = IPAddress.Parse(ipv4);
        for (var attempt = 1; attempt <= attempts; attempt++)
        {
            cancellationToken.ThrowIfCancellationRequested();
            try
            {
                using var ping = new System.Net.NetworkInformation.Ping();
                // WaitAsync lets cancellation end the wait without sitting out the 500 ms ping
                // timeout.
                var reply = await ping.SendPingAsync(addr, 500).WaitAsync(cancellationToken).ConfigureAwait(false);
                if (reply.Status == System.Net.NetworkInformation.IPStatus.Success)
                {
                    WifiDebugLogger.Log($"ping ok {ipv4} try={attempt}");
                    return true;
                }
                WifiDebugLogger.Log($"ping miss {ipv4} try={attempt} status={reply.Status}");
            }
            catch (OperationCanceledException)
            {
                throw;
            }
            catch (Exception ex)
            {
                WifiDebugLogger.Log($"ping miss {ipv4} try={attempt} {ex.GetType().Name}");
            }
        }

        return false;
    }

    /// <summary>
    /// Overload with no preferred instance; it allows the stale cache through the next overload.
    /// </summary>
    public static Task<IReadOnlyList<WifiMdnsEndpoint>> BrowseAsync(
        TimeSpan duration,
        CancellationToken cancellationToken = default) =>
        BrowseAsync(duration, preferInstanceName: null, cancellationToken);

    /// <summary>
    /// Forwards with allowStaleLanCache set to true and no rescan.
    /// </summary>
    public static async Task<IReadOnlyList<WifiMdnsEndpoint>> BrowseAsync(
        TimeSpan duration,
        string? preferInstanceName,
        CancellationToken cancellationToken = default) =>
        await BrowseAsync(duration, preferInstanceName, allowStaleLanCache: true, cancellationToken)
            .ConfigureAwait(false);

    /// <summary>
    /// <paramref name="allowStaleLanCache"/> false for scan tick / post-wake probe — otherwise
    /// LastLanBoards replays a powered-off IP and hides the red placeholder.
    /// </summary>
    public static async Task<IReadOnlyList<WifiMdnsEndpoint>> BrowseAsync(
        TimeSpan duration,
        string? preferInstanceName,
        bool allowStaleLanCache,
        CancellationToken cancellationToken = default,
        bool rescan = false)
    {
        // Cancellation while waiting throws before the gate is held. The try starts only after a
        // successful wait, so Release runs only when the gate was actually taken.
        await BrowseGate.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            return await BrowseCoreAsync(
                duration,
                preferInstanceName,
                allowStaleLanCache,
                cancellationToken,
                rescan).ConfigureAwait(false);
        }
        finally
        {
            BrowseGate.Release();
        }
    }

    /// <summary>
    /// Replaces LastLanBoards with the entries whose Host parses as IPv4 and resets the empty
    /// streak. A list with no IPv4 entries leaves both the cache and the streak unchanged, so an
    /// empty live result never clears the cache here.
    /// </summary>
    internal static void RememberLive(IReadOnlyList<WifiMdnsEndpoint> live)
    {
        var withIp = live
            .Where(static e => WifiFdTouchClient.TryParseIpv4(e.Host, out _))
            .ToList();
        if (withIp.Count == 0)
            return;
        LastLanBoards = withIp;
        Interlocked.Exchange(ref EmptyLiveStreak, 0);
    }

    /// <summary>
    /// Chooses the source in this order. The WinRT result is returned if it is non-empty and there
    /// is either no preference or the preferred instance is in it. Otherwise a live-only call
    /// returns the WinRT list even if it is empty or lacks the preferred name. Otherwise a
    /// non-empty cache is returned, and only an empty cache leads to the Makaretu browse. A WinRT
    /// failure other than cancellation is logged and treated as an empty result.
    /// </summary>
    private static async Task<IReadOnlyList<WifiMdnsEndpoint>> BrowseCoreAsync(
        TimeSpan duration,
        string? preferInstanceName,
        bool allowStaleLanCache,
        CancellationToken cancellationToken,
        bool rescan = false)
    {
        var prefer = WifiDeviceManager.NormalizeBoardInstanceName(preferInstanceName);
        var winrt = Array.Empty<WifiMdnsEndpoint>() as IReadOnlyList<WifiMdnsEndpoint>;
        try
        {
            winrt = await WifiWindowsDnssdBrowser.WaitForAsync(duration, prefer, cancellationToken, rescan)
                .ConfigureAwait(false);
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch (Exception ex)
        {
            WifiDebugLogger.Log("mdns winrt fail " + ex.GetType().Name + ": " + ex.Message);
            CrashLogger.LogException("WifiWindowsDnssdBrowser", ex);
        }

        // Example: with prefer "boardA", a WinRT result holding only "boardB" is not accepted, and
        // when the stale cache is allowed and non-empty, the cache is returned instead.
        if (winrt.Count > 0 && (string.IsNullOrEmpty(prefer) || TryMatchInstance(winrt, prefer) != null))
        {
            RememberLive(winrt);
            WifiDebugLogger.Log($"mdns browse done src=winrt out={winrt.Count}");
            foreach (var ep in winrt)
                WifiDebugLogger.Log($"mdns hit {ep.InstanceName} alias={ep.Alias ?? "-"} {ep.Host}:{ep.Port}");
            return winrt;
        }

        if (!allowStaleLanCache)
        {
            WifiDebugLogger.Log($"mdns browse done src=winrt out={winrt.Count} live-only");
            return winrt;
        }

        if (LastLanBoards.Count > 0)
        {
            WifiDebugLogger.Log($"mdns winrt empty — keep lan-cache n={LastLanBoards.Count}");
            // Returns a copy, so the caller's list does not change when LastLanBoards is
            // reassigned later.
            return LastLanBoards.ToList();
        }

        WifiDebugLogger.Log("mdns winrt empty — makaretu");
        return await BrowseMakaretuCoreAsync(duration, preferInstanceName, allowStaleLanCache, cancellationToken)
            .ConfigureAwait(false);
    }

    /// <summary>
    /// Runs a Makaretu multicast browse and raw PTR probes from ephemeral sockets together, for a
    /// duration clamped to 800–15000 ms. It stops early once the preferred instance has an address.
    /// Records from both sources fill the dictionaries below, and RebuildMap turns them into
    /// endpoints. Instances still without an address afterwards get a name lookup. The result is
    /// then taken from live instances, from all instances found, or from the cache.
    /// </summary>
    private static async Task<IReadOnlyList<WifiMdnsEndpoint>> BrowseMakaretuCoreAsync(
        TimeSpan duration,
        string? preferInstanceName,
        bool allowStaleLanCache,
        CancellationToken cancellationToken)
    {
        // Endpoints keyed by "host:port". Rebuilt many times during a browse; entries are
        // overwritten but never removed.
        var map = new ConcurrentDictionary<string, WifiMdnsEndpoint>(StringComparer.OrdinalIgnoreCase);
        // SRV port and target host for each bare instance name; a later SRV for the same instance
        // overwrites the earlier one.
        var srvByInstance = new ConcurrentDictionary<string, (int Port, string Target)>(StringComparer.OrdinalIgnoreCase);
        // IPv4 text for each owner name of an A record. Added with TryAdd, so the first address
        // seen for a name wins.
        var aByHost = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        var rssiByInstance = new ConcurrentDictionary<string, int>(StringComparer.OrdinalIgnoreCase);
        var aliasByInstance = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // Used as a concurrent set of bare instance names; the byte value carries nothing.
        var instances = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        var prefer = WifiDeviceManager.NormalizeBoardInstanceName(preferInstanceName);
        // Counts every received message, including empty ones, for the final log line. It is
        // incremented with Interlocked because library events run on other threads.
        var rx = 0;

        // Instances named in probe replies from an IPv4 sender that is not this machine. When it
        // is non-empty, it narrows the result.
        var liveInstances = new ConcurrentDictionary<string, byte>(StringComparer.OrdinalIgnoreCase);
        // This machine's IPv4 addresses, so replies sent from one of them never mark an instance
        // live.
        var ownIpv4 = new HashSet<string>(
            LocalIpv4Addresses().Select(static a => a.ToString()),
            StringComparer.OrdinalIgnoreCase);

        MulticastService? mdns = null;
        ServiceDiscovery? sd = null;
        try
        {
            // IPv4 only, which matches the IPv4-only probes and A-record handling.
            mdns = new MulticastService { UseIpv6 = false };
            sd = new ServiceDiscovery(mdns);

            // Queries are ingested as well, because a query can carry answer records (known
            // answers).
            mdns.AnswerReceived += (_, e) => OnMdnsMessage(e.Message);
            mdns.QueryReceived += (_, e) => OnMdnsMessage(e.Message);

            // Completed on the first interface discovery. RunContinuationsAsynchronously keeps the
            // awaiting browse from resuming on the library's event thread.
            var ifacesReady = new TaskCompletionSource<bool>(
                TaskCreationOptions.RunContinuationsAsynchronously);
            // Each discovered interface triggers a fresh round of queries; TrySetResult ignores
            // calls after the first.
            mdns.NetworkInterfaceDiscovered += (_, _) =>
            {
                SendBrowseQueries();
                ifacesReady.TrySetResult(true);
            };

            // Keeps only names that contain the service marker or the fixed instance prefix. It
            // records the bare instance, ingests the message that carried it, and then asks for
            // that instance's SRV, TXT and A records directly. Exceptions are logged and never
            // reach the library.
            sd.ServiceInstanceDiscovered += (_, e) =>
            {
                try
                {
                    var full = NormalizeName(e.ServiceInstanceName?.ToString());
                    if (string.IsNullOrEmpty(full))
                        return;

                    if (!full.Contains("._xsboard._tcp", StringComparison.OrdinalIgnoreCase) &&
                        !IsLikelyOurInstance(full))
                        return;
                    var inst = StripServiceSuffix(full);
                    if (!string.IsNullOrEmpty(inst) && instances.TryAdd(inst, 0))
                        WifiDebugLogger.Log("mdns svc inst=" + inst + " full=" + full);
                    IngestMessage(e.Message);
                    try
                    {
                        // A name that already contains the service part is used as is; otherwise
                        // it is built, so instance "X" becomes "X._xsboard._tcp.local".
                        var instFqdn = full.Contains("._xsboard._tcp", StringComparison.OrdinalIgnoreCase)
                            ? full
                            : inst + "." + ServiceType + ".local";
                        mdns.SendQuery(instFqdn, DnsClass.IN, DnsType.SRV);
                        mdns.SendQuery(instFqdn, DnsClass.IN, DnsType.TXT);
                        mdns.SendQuery(inst + ".local", DnsClass.IN, DnsType.A);
                    }
                    catch (Exception qex)
                    {
                        CrashLogger.LogException("WifiMdnsBrowser.FollowUpQuery", qex);
                    }
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("WifiMdnsBrowser.ServiceInstanceDiscovered", ex);
                }
            };

            // Sends the library service query, a PTR for the service name, and SRV, TXT and A
            // queries for the preferred name and for every instance known at that moment. It runs
            // on interface discovery, once after start and after each polling slice, so instances
            // learned mid-browse are queried in the next round. Failures are only logged.
            void SendBrowseQueries()
            {
                try
                {
                    sd.QueryServiceInstances(ServiceType);
                    mdns.SendQuery(ServiceFqdn, DnsClass.IN, DnsType.PTR);
                    if (!string.IsNullOrEmpty(prefer))
                    {
                        var instFqdn = prefer + "." + ServiceType + ".local";
                        mdns.SendQuery(instFqdn, DnsClass.IN, DnsType.SRV);
                        mdns.SendQuery(instFqdn, DnsClass.IN, DnsType.TXT);
                        mdns.SendQuery(prefer + ".local", DnsClass.IN, DnsType.A);
                    }

                    foreach (var inst in instances.Keys)
                    {
                        var instFqdn = inst + "." + ServiceType + ".local";
                        mdns.SendQuery(instFqdn, DnsClass.IN, DnsType.SRV);
                        mdns.SendQuery(instFqdn, DnsClass.IN, DnsType.TXT);
                        mdns.SendQuery(inst + ".local", DnsClass.IN, DnsType.A);
                    }
                }
                catch (Exception ex)
                {
                    WifiDebugLogger.Log("mdns query fail " + ex.GetType().Name + ": " + ex.Message);
                    CrashLogger.LogException("WifiMdnsBrowser.SendBrowseQueries", ex);
                }
            }

            // rx counts every message, but messages with no answer, additional or authority
            // records return before logging or ingesting.
            void OnMdnsMessage(Message? msg)
            {
                var ans = msg?.Answers?.Count ?? 0;
                var add = msg?.AdditionalRecords?.Count ?? 0;
                var ns = msg?.AuthorityRecords?.Count ?? 0;
                Interlocked.Increment(ref rx);
                if (ans == 0 && add == 0 && ns == 0)
                    return;
                WifiDebugLogger.Log($"mdns rx answers={ans} add={add}{DescribeMdnsMessage(msg)}");
                try
                {
                    IngestMessage(msg);
                }
                catch (Exception ex)
                {
                    WifiDebugLogger.Log("mdns rx fail " + ex.GetType().Name + ": " + ex.Message);
                    CrashLogger.LogException("WifiMdnsBrowser.OnMdnsMessage", ex);
                }
            }

            // Reads the records of the answer, additional and authority sections. Each record has
            // its own try, so one bad record does not stop the rest, and RebuildMap refreshes the
            // map once at the end. This path never marks instances live.
            void IngestMessage(Message? msg)
            {
                if (msg == null)
                    return;

                foreach (var record in EnumerateRecords(msg))
                {
                    try
                    {
                        // A PTR is kept if its owner is the service name or if the owner or target
                        // looks like one of ours. The instance is taken from the target first, so
                        // "X._xsboard._tcp.local" gives "X", and from the owner second.
                        if (record is PTRRecord ptr)
                        {
                            var ptrName = NormalizeName(ptr.Name?.ToString());
                            var target = NormalizeName(ptr.DomainName?.ToString());
                            if (!IsOurServicePtrName(ptrName) && !IsOurServiceInstanceName(ptrName) &&
                                !IsOurServiceInstanceName(target) &&
                                !IsLikelyOurInstance(StripServiceSuffix(target)) &&
                                !IsLikelyOurInstance(StripServiceSuffix(ptrName)))
                                continue;
                            var inst = StripServiceSuffix(target);
                            if (string.IsNullOrEmpty(inst))
                                inst = StripServiceSuffix(ptrName);
                            if (!string.IsNullOrEmpty(inst))
                                instances.TryAdd(inst, 0);
                        }
                        else if (record is SRVRecord srv)
                        {
                            // Only SRV names that carry the service marker count. A port of 0 or
                            // less becomes DefaultPort, and a later SRV for the same instance
                            // overwrites the stored one.
                            var name = NormalizeName(srv.Name?.ToString());
                            if (!IsOurServiceInstanceName(name))
                                continue;
                            var inst = StripServiceSuffix(name);
                            if (string.IsNullOrEmpty(inst))
                                continue;
                            var port = srv.Port <= 0 ? WifiFdTouchClient.DefaultPort : srv.Port;
                            var target = NormalizeName(srv.Target?.ToString());
                            srvByInstance[inst] = (port, target);
                            instances.TryAdd(inst, 0);
                        }
                        else if (record is TXTRecord txt)
                        {
                            // A TXT record with neither an RSSI nor an alias is skipped. For the
                            // service-level name "_xsboard._tcp.local", StripServiceSuffix returns
                            // empty, which sends the record to the branch that applies it to all
                            // known instances.
                            var name = NormalizeName(txt.Name?.ToString());
                            if (!IsOurServiceInstanceName(name) &&
                                !IsOurServicePtrName(name))
                                continue;
                            var inst = StripServiceSuffix(name);
                            var hasRssi = TryParseRssiFromTxt(txt, out var rssi);
                            var alias = TryParseAliasFromTxt(txt);
                            if (!hasRssi && string.IsNullOrWhiteSpace(alias))
                                continue;
                            // An instance-level TXT updates only that instance. RSSI overwrites
                            // the stored value, while an alias is set only once per instance
                            // through TryAdd.
                            if (!string.IsNullOrEmpty(inst) && !inst.StartsWith("_xsboard", StringComparison.OrdinalIgnoreCase))
                            {
                                instances.TryAdd(inst, 0);
                                if (hasRssi)
                                    rssiByInstance[inst] = rssi;
                                if (!string.IsNullOrWhiteSpace(alias) &&
                                    aliasByInstance.TryAdd(inst, alias))
                                    WifiDebugLogger.Log("mdns TXT inst=" + inst + " alias=" + alias);
                            }
                            else
                            {
                                // PTR answer carries service name (_xsboard._tcp.local) — apply to known instances.
                                foreach (var key in instances.Keys)
                                {
                                    // Applies the same RSSI and alias to every instance known at
                                    // this moment; instances learned later do not receive them.
                                    if (hasRssi)
                                        rssiByInstance[key] = rssi;
                                    if (!string.IsNullOrWhiteSpace(alias) &&
                                        aliasByInstance.TryAdd(key, alias!))
                                        WifiDebugLogger.Log("mdns TXT svc inst=" + key + " alias=" + alias);
                                }
                            }
                        }
                        else if (record is AddressRecord a && a.Address != null &&
                                 a.Address.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
                        {
                            var name = NormalizeName(a.Name?.ToString());
                            if (string.IsNullOrEmpty(name) ||
                                !aByHost.TryAdd(name, a.Address.ToString()))
                                continue;
                            var hostInst = StripLocal(name);
                            if (IsLikelyOurInstance(hostInst))
                                instances.TryAdd(hostInst, 0);
                        }
                    }
                    catch (Exception ex)
                    {
                        WifiDebugLogger.Log("mdns ingest rr fail " + ex.GetType().Name + ": " + ex.Message);
                        CrashLogger.LogException("WifiMdnsBrowser.IngestRecord", ex);
                    }
                }

                RebuildMap(map, instances, srvByInstance, aByHost, rssiByInstance, aliasByInstance);
            }

            // With no preferred name this always returns false, so the browse runs for its full
            // duration. With a preferred name it rebuilds the map and returns true once an
            // endpoint for that instance has a host.
            bool RebuildAndCheckPrefer()
            {
                if (string.IsNullOrEmpty(prefer))
                    return false;
                RebuildMap(map, instances, srvByInstance, aByHost, rssiByInstance, aliasByInstance);
                foreach (var ep in map.Values)
                {
                    if (ep.InstanceName.Equals(prefer, StringComparison.OrdinalIgnoreCase) &&
                        !string.IsNullOrWhiteSpace(ep.Host))
                        return true;
                }

                return false;
            }

            // Example: 300 ms becomes 800 ms and 60 s becomes 15000 ms.
            var durationMs = Math.Clamp((int)duration.TotalMilliseconds, 800, 15000);
            WifiDebugLogger.Log($"mdns browse start {durationMs}ms prefer={prefer ?? "-"}");
            mdns.Start();
            // Waits up to 1 s for a network interface; queries are sent after that whether or not
            // one was reported.
            var firstDone = await Task.WhenAny(ifacesReady.Task, Task.Delay(1000, cancellationToken)).ConfigureAwait(false);
            if (!ReferenceEquals(firstDone, ifacesReady.Task))
                WifiDebugLogger.Log("mdns ifaces wait timeout — query anyway");

            SendBrowseQueries();

            // Shared with the probe's stop callback: read with Volatile.Read and set with
            // Interlocked.Exchange, so the probe sees the early stop.
            var done = 0;
            // Ensures that only the first successful probe ingest is logged.
            var ephHitLogged = 0;

            // Marks instances live only for replies from an IPv4 sender that is not one of this
            // machine's addresses.
            bool ingestWire(byte[] raw, IPEndPoint from, bool markLive)
            {
                var openPort = from.AddressFamily == AddressFamily.InterNetwork
                               && !ownIpv4.Contains(from.Address.ToString());
                var ingested = IngestMdnsWire(raw, map, instances, srvByInstance, aByHost,
                    rssiByInstance, aliasByInstance, liveInstances, openPort && markLive);
                if (ingested && Interlocked.Exchange(ref ephHitLogged, 1) == 0)
                    WifiDebugLogger.Log($"ephemeral from={from.Address}:{from.Port} live={liveInstances.Count}");
                return ingested;
            }

            // The probe runs alongside the polling loop below. It stops at its own deadline, when
            // done is set, or on cancellation.
            var ephemeral = ProbePtrFromEphemeralPortAsync(
                durationMs,
                (raw, from) => ingestWire(raw, from, markLive: true),
                () => Volatile.Read(ref done) != 0 || cancellationToken.IsCancellationRequested,
                cancellationToken);
            var deadline = Environment.TickCount64 + durationMs;

            // Each pass checks the preferred instance, sleeps one slice, and sends queries again.
            // A slice is 120 ms with a preferred name and 800 ms without, capped by the time left
            // but never below 80 ms. Example: no preference and 300 ms left gives 300, and 20 ms
            // left gives 80.
            while (Environment.TickCount64 < deadline && Volatile.Read(ref done) == 0
                   && !cancellationToken.IsCancellationRequested)
            {
                cancellationToken.ThrowIfCancellationRequested();
                if (RebuildAndCheckPrefer())
                {
                    Interlocked.Exchange(ref done, 1);
                    WifiDebugLogger.Log("mdns prefer ready " + prefer);
                    break;
                }

                var remain = (int)Math.Max(0, deadline - Environment.TickCount64);
                var slice = Math.Min(
                    string.IsNullOrEmpty(prefer) ? 800 : 120,
                    Math.Max(80, remain));
                try
                {
                    // Cancellation during the sleep only breaks the loop. The probe is still
                    // awaited and a result is still built from what was collected.
                    await Task.Delay(slice, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    break;
                }

                if (Environment.TickCount64 < deadline && Volatile.Read(ref done) == 0
                    && !cancellationToken.IsCancellationRequested)
                    SendBrowseQueries();
            }

            try
            {
                // Probe failures are logged and not propagated, so the data already gathered is
                // still used.
                await ephemeral.ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                WifiDebugLogger.Log("ephemeral ptr fail " + ex.GetType().Name + ": " + ex.Message);
            }

            // Runs when the preferred name was not resolved, which includes every browse without a
            // preference. Lookups are limited to live instances when there are any and otherwise
            // cover all instances, one after another at up to 1.5 s each.
            if (!RebuildAndCheckPrefer())
            {
                await ResolveMissingAddressesAsync(
                        liveInstances.Count > 0 ? liveInstances : instances,
                        aByHost,
                        cancellationToken)
                    .ConfigureAwait(false);
                RebuildMap(map, instances, srvByInstance, aByHost, rssiByInstance, aliasByInstance);
            }
        }
        catch (OperationCanceledException)
        {
            WifiDebugLogger.Log("mdns browse canceled");
        }
        catch (Exception ex)
        {
            WifiDebugLogger.Log("mdns browse fail " + ex.GetType().Name + ": " + ex.Message);
            CrashLogger.LogException("WifiMdnsBrowser.BrowseAsync", ex);
        }
        finally
        {
            // Disposal errors are ignored; the service discovery is disposed before the multicast
            // service it wraps.
            try
            {
                sd?.Dispose();
            }
            catch
            {
            }

            try
            {
                mdns?.Dispose();
            }
            catch
            {
            }
        }

        // Sorted by instance and then host, so the order is stable between browses.
        var makaEndpoints = map.Values
            .OrderBy(static e => e.InstanceName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(static e => e.Host, StringComparer.OrdinalIgnoreCase)
            .ToList();
        List<WifiMdnsEndpoint> result;
        // Keeps only endpoints of live instances. If none of them made it into the map, for
        // example because they have no address, all endpoints are used instead. In both cases the
        // cache is replaced and the streak reset.
        if (liveInstances.Count > 0)
        {
            var liveEndpoints = makaEndpoints
                .Where(e => liveInstances.ContainsKey(e.InstanceName))
                .ToList();
            if (liveEndpoints.Count == 0)
                liveEndpoints = makaEndpoints;
            LastLanBoards = liveEndpoints;
            Interlocked.Exchange(ref EmptyLiveStreak, 0);
            result = liveEndpoints;
        }
        else if (makaEndpoints.Count > 0)
        {
            var fullLan = makaEndpoints;
            LastLanBoards = fullLan;
            Interlocked.Exchange(ref EmptyLiveStreak, 0);
            result = fullLan;
        }
        else
        {
            // The streak rises only when the stale cache is allowed, so the first empty browse
            // returns the cached copy and the second one in a row clears the cache and returns
            // empty. Live-only browses return an empty list and leave the streak unchanged.
            if (allowStaleLanCache && Interlocked.Increment(ref EmptyLiveStreak) >= 2)
                LastLanBoards = Array.Empty<WifiMdnsEndpoint>();
            result = allowStaleLanCache
                ? LastLanBoards.ToList()
                : new List<WifiMdnsEndpoint>();
        }

        WifiDebugLogger.Log(
            $"mdns browse done rx={rx} inst={instances.Count} srv={srvByInstance.Count} a={aByHost.Count} out={result.Count}" +
            (allowStaleLanCache ? "" : " live-only"));
        foreach (var ep in result)
            WifiDebugLogger.Log($"mdns hit {ep.InstanceName} alias={ep.Alias ?? "-"} {ep.Host}:{ep.Port}");

        return result;
    }

    // PTR queries (QU and QM) sent from ephemeral-port sockets bound to each LAN IPv4;
    // replies are handed to the ingest callback.
    private static async Task ProbePtrFromEphemeralPortAsync(
        int durationMs,
        Func<byte[], IPEndPoint, bool> ingest,
        Func<bool> stop,
        CancellationToken cancellationToken = default)
    {
        // The QU form sets the top bit of the class so responders may reply by unicast to this
        // socket's ephemeral port; the QM form asks for a multicast reply. Both are sent every
        // round.
        var wireQu = BuildMdnsPtrQuery(unicastResponse: true);
        var wireQm = BuildMdnsPtrQuery(unicastResponse: false);
        // The mDNS IPv4 multicast group and port.
        var dest = new IPEndPoint(IPAddress.Parse("224.0.0.251"), 5353);
        var clients = new List<UdpClient>();
        try
        {
            // One socket per local IPv4 address, on port 0. For MulticastInterface, the address
            // bytes are reinterpreted as an int, so the value in memory keeps the wire byte order.
            foreach (var lan in LocalIpv4Addresses())
            {
                try
                {
                    var c = new UdpClient(new IPEndPoint(lan, 0));
                    var ipInt = BitConverter.ToInt32(lan.GetAddressBytes(), 0);
                    c.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastInterface, ipInt);
                    // TTL=2 survives one router hop.
                    c.Client.SetSocketOption(SocketOptionLevel.IP, SocketOptionName.MulticastTimeToLive, 2);
                    clients.Add(c);
                }
                catch (Exception ex)
                {
                    WifiDebugLogger.Log($"ephemeral bind {lan} {ex.GetType().Name}: {ex.Message}");
                }
            }
            // If every bind failed or no interface qualified, one socket on the any address is
            // used, with no multicast interface set.
            if (clients.Count == 0)
            {
                var c = new UdpClient(AddressFamily.InterNetwork);
                c.Client.Bind(new IPEndPoint(IPAddress.Any, 0));
                clients.Add(c);
            }
            // Runs for at least 400 ms even when a shorter duration is passed.
            var deadline = Environment.TickCount64 + Math.Max(400, durationMs);

            // Each round sends both queries from every socket and then polls for up to about 700
            // ms before the next round.
            while (Environment.TickCount64 < deadline && !stop() && !cancellationToken.IsCancellationRequested)
            {
                foreach (var udp in clients)
                {
                    try
                    {
                        // QU first.
                        await udp.SendAsync(wireQu, wireQu.Length, dest).ConfigureAwait(false);
                        await udp.SendAsync(wireQm, wireQm.Length, dest).ConfigureAwait(false);
                    }
                    catch (Exception ex)
                    {
                        WifiDebugLogger.Log("ephemeral ptr send " + ex.GetType().Name + ": " + ex.Message);
                    }
                }

                // The poll window never runs past the overall deadline.
                var sliceEnd = Math.Min(deadline, Environment.TickCount64 + 700);
                while (Environment.TickCount64 < sliceEnd && !stop() && !cancellationToken.IsCancellationRequested)
                {
                    bool any = false;
                    foreach (var udp in clients)
                    {
                        // Available is checked first, so ReceiveAsync is called only when a
                        // datagram is waiting. When no socket had data, the loop sleeps 40 ms.
                        if (udp.Available <= 0)
                            continue;
                        any = true;
                        UdpReceiveResult r;
                        try
                        {
                            r = await udp.ReceiveAsync().ConfigureAwait(false);
                        }
                        catch (Exception)
                        {
                            continue;
                        }
                        // The ingest result is not used here; the callback records its own state.
                        ingest(r.Buffer, r.RemoteEndPoint);
                    }

                    if (!any)
                        await Task.Delay(40).ConfigureAwait(false);
                }
            }
        }
        finally
        {
            // Every socket is disposed on exit, including exit by cancellation or exception.
            foreach (var c in clients)
            {
                try { c.Dispose(); } catch { }
            }
        }
    }

    private static byte[] BuildMdnsPtrQuery(bool unicastResponse = true)
    {
        // The header stays all zero (ID 0, flags 0) except the low byte of QDCOUNT.
        // "_xsboard._tcp.local" encodes to 21 bytes (1+8, 1+4, 1+5, plus the terminator), so the
        // buffer is 12+21+4 = 37 bytes.
        var nameWire = EncodeDnsName(ServiceType + ".local");
        var buf = new byte[12 + nameWire.Length + 4];
        buf[5] = 1; // QDCOUNT=1
        Buffer.BlockCopy(nameWire, 0, buf, 12, nameWire.Length);
        var o = 12 + nameWire.Length;
        buf[o + 0] = 0;
        buf[o + 1] = 12; // QTYPE PTR
        buf[o + 2] = unicastResponse ? (byte)0x80 : (byte)0; // QU: board unicasts reply
        buf[o + 3] = 1; // QCLASS IN
        return buf;
    }

    private static string DescribeMdnsMessage(Message? msg)
    {
        if (msg == null)
            return string.Empty;
        var parts = new List<string>();
        void Bag(string bag, IEnumerable<ResourceRecord>? list)
        {
            if (list == null)
                return;
            foreach (var r in list)
            {
                var n = NormalizeName(r.Name?.ToString());
                if (r is AddressRecord ar && ar.Address != null)
                    parts.Add($"{bag}:A {n}={ar.Address}");
                else if (r is PTRRecord ptr)
                    parts.Add($"{bag}:PTR {n}->{NormalizeName(ptr.DomainName?.ToString())}");
                else if (r is SRVRecord srv)
                    parts.Add($"{bag}:SRV {n}:{srv.Port}->{NormalizeName(srv.Target?.ToString())}");
                else if (r is TXTRecord)
                    parts.Add(bag + ":TXT " + n);
                else
                    parts.Add($"{bag}:{r.Type} {n}");
            }
        }

        Bag("an", msg.Answers);
        Bag("ar", msg.AdditionalRecords);
        return parts.Count == 0 ? string.Empty : " " + string.Join(" | ", parts);
    }

    private static byte[] EncodeDnsName(string fqdn)
    {
        // Writes length-prefixed ASCII labels ending in a zero byte, with no compression and no
        // label-length check; a trailing dot is ignored. Example: "a.local" becomes 1 'a' 5
        // 'local' 0.
        using var ms = new MemoryStream();
        foreach (var label in fqdn.TrimEnd('.').Split('.'))
        {
            var b = Encoding.ASCII.GetBytes(label);
            ms.WriteByte((byte)b.Length);
            ms.Write(b, 0, b.Length);
        }

        ms.WriteByte(0);
        return ms.ToArray();
    }

    private static List<IPAddress> LocalIpv4Addresses()
    {
        // Collects IPv4 unicast addresses of interfaces that are up and are neither loopback nor
        // tunnel. They are used to bind probe sockets and to recognise this machine's own replies.
        var list = new List<IPAddress>();
        foreach (var nic in System.Net.NetworkInformation.NetworkInterface.GetAllNetworkInterfaces())
        {
            if (nic.OperationalStatus != System.Net.NetworkInformation.OperationalStatus.Up)
                continue;
            if (nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Loopback
                || nic.NetworkInterfaceType == System.Net.NetworkInformation.NetworkInterfaceType.Tunnel)
                continue;
            foreach (var ip in nic.GetIPProperties().UnicastAddresses)
            {
                if (ip.Address.AddressFamily != System.Net.Sockets.AddressFamily.InterNetwork)
                    continue;
                if (IPAddress.IsLoopback(ip.Address))
                    continue;
                list.Add(ip.Address);
            }
        }

        return list;
    }

    // Lightweight mDNS wire parser for replies received on the ephemeral probe sockets.
    // Extracts A/PTR/SRV/TXT records that look like _xsboard and returns true if any
    // interesting record was added.
    private static bool IngestMdnsWire(
        byte[] buf,
        ConcurrentDictionary<string, WifiMdnsEndpoint> map,
        ConcurrentDictionary<string, byte> instances,
        ConcurrentDictionary<string, (int Port, string Target)> srvByInstance,
        ConcurrentDictionary<string, string> aByHost,
        ConcurrentDictionary<string, int> rssiByInstance,
        ConcurrentDictionary<string, string> aliasByInstance,
        ConcurrentDictionary<string, byte> liveInstances,
        bool markLive)
    {
        // Records an instance as live only when the caller allowed it for this datagram.
        void MarkLive(string? inst)
        {
            if (string.IsNullOrEmpty(inst) || !markLive)
                return;
            liveInstances.TryAdd(inst, 0);
        }

        // A datagram shorter than the 12-byte header is rejected. Section counts are read as
        // big-endian 16-bit values.
        if (buf.Length < 12)
            return false;
        var qd = (buf[4] << 8) | buf[5];
        var an = (buf[6] << 8) | buf[7];
        var ns = (buf[8] << 8) | buf[9];
        var ar = (buf[10] << 8) | buf[11];
        var p = 12;

        // Skips the question section: each question is a name plus 4 bytes of type and class. A
        // malformed question returns false with nothing ingested.
        for (var q = 0; q < qd; q++)
        {
            if (!TryReadDnsName(buf, ref p, out _))
                return false;
            p += 4;
            if (p > buf.Length)
                return false;
        }

        var any = false;
        var total = an + ns + ar;
        // Reads the answer, authority and additional records in wire order. A malformed record
        // stops parsing, but records already ingested are kept.
        for (var i = 0; i < total; i++)
        {
            if (!TryReadDnsName(buf, ref p, out var owner))
                break;
            // Needs 10 bytes for type, class, TTL and rdlength after the owner name.
            if (p + 10 > buf.Length)
                break;
            var type = (ushort)((buf[p] << 8) | buf[p + 1]);
            p += 4; // type + class
            p += 4; // ttl
            var rdlen = (buf[p] << 8) | buf[p + 1];
            p += 2;
            if (rdlen < 0 || p + rdlen > buf.Length)
                break;

            var rdStart = p;
            p += rdlen;

            owner = NormalizeName(owner);

            // A record: the first 4 rdata bytes are the address. aByHost keeps the first address
            // seen for a name. A host with the fixed prefix becomes an instance and is marked
            // live.
            if (type == 1 && rdlen >= 4)
            {
                var ip = new IPAddress(new[] { buf[rdStart], buf[rdStart + 1], buf[rdStart + 2], buf[rdStart + 3] });
                aByHost.TryAdd(owner, ip.ToString());
                var host = StripLocal(owner);
                if (IsLikelyOurInstance(host))
                {
                    instances.TryAdd(host, 0);
                    MarkLive(host);
                }

                if (IsLikelyOurInstance(host) || IsOurServiceInstanceName(owner))
                    any = true;
            }
            else if (type == 12) // PTR
            {
                // The PTR target is read with its own cursor, because p has already moved past the
                // rdata. Compression pointers may reach back into earlier parts of the buffer.
                var q2 = rdStart;
                if (TryReadDnsName(buf, ref q2, out var target))
                {
                    target = NormalizeName(target);
                    if (IsOurServicePtrName(owner) || IsOurServiceInstanceName(owner) ||
                        IsOurServiceInstanceName(target) || IsLikelyOurInstance(StripServiceSuffix(target)))
                    {
                        var inst = StripServiceSuffix(target);
                        if (string.IsNullOrEmpty(inst))
                            inst = StripServiceSuffix(owner);
                        if (!string.IsNullOrEmpty(inst))
                        {
                            instances.TryAdd(inst, 0);
                            MarkLive(inst);
                        }

                        any = true;
                    }
                }
            }
            else if (type == 33 && rdlen >= 6) // SRV
            {
                // SRV rdata holds priority (2 bytes), weight (2 bytes), port (2 bytes) and then
                // the target name, so the port is at offset 4.
                if (IsOurServiceInstanceName(owner) || IsLikelyOurInstance(StripServiceSuffix(owner)))
                {
                    var port = (buf[rdStart + 4] << 8) | buf[rdStart + 5];
                    var tp = rdStart + 6;
                    if (TryReadDnsName(buf, ref tp, out var target))
                    {
                        target = NormalizeName(target);
                        var inst = StripServiceSuffix(owner);
                        if (!string.IsNullOrEmpty(inst))
                        {
                            srvByInstance[inst] = (port > 0 ? port : WifiFdTouchClient.DefaultPort, target);
                            instances.TryAdd(inst, 0);
                            MarkLive(inst);
                            any = true;
                        }
                    }
                }
            }
            else if (type == 16) // TXT — rssi / alias
            {
                if (IsOurServiceInstanceName(owner) || IsOurServicePtrName(owner) ||
                    IsLikelyOurInstance(StripServiceSuffix(owner)))
                {
                    var inst = StripServiceSuffix(owner);
                    // TXT rdata is a run of length-prefixed strings. A zero length or an overrun
                    // stops the scan, and strings without a key before '=' are skipped. With an
                    // empty instance, as for a service-level owner, every string is skipped. Only
                    // a newly added alias, or an RSSI between -127 and 31, sets any.
                    var t = rdStart;
                    var end = rdStart + rdlen;
                    while (t < end)
                    {
                        var len = buf[t++];
                        if (len <= 0 || t + len > end)
                            break;
                        var txt = Encoding.UTF8.GetString(buf, t, len);
                        t += len;
                        var eq = txt.IndexOf('=');
                        if (eq <= 0)
                            continue;
                        var key = txt.Substring(0, eq).Trim();
                        var val = txt.Substring(eq + 1).Trim();
                        if (string.IsNullOrEmpty(inst))
                            continue;
                        if (key.Equals("alias", StringComparison.OrdinalIgnoreCase) &&
                            !string.IsNullOrWhiteSpace(val) &&
                            aliasByInstance.TryAdd(inst, val))
                        {
                            instances.TryAdd(inst, 0);
                            MarkLive(inst);
                            any = true;
                        }
                        else if (key.Equals("rssi", StringComparison.OrdinalIgnoreCase) &&
                                 int.TryParse(val, out var dbm) &&
                                 dbm is >= -127 and <= 31)
                        {
                            rssiByInstance[inst] = dbm;
                            instances.TryAdd(inst, 0);
                            MarkLive(inst);
                            any = true;
                        }
                    }
                }
            }
        }

        // The map is rebuilt only when something relevant was found in this datagram.
        if (any)
            RebuildMap(map, instances, srvByInstance, aByHost, rssiByInstance, aliasByInstance);
        return any;
    }

    /// <summary>
    /// Joins the labels with '.' and follows compression pointers. The loop is bounded to 16 steps,
    /// counting both labels and jumps, so a pointer loop cannot run forever. After a pointer, pos
    /// resumes two bytes past the first pointer. Example: bytes C0 0C at offset 40 read the name at
    /// offset 12 and leave pos at 42. Lengths with the top bits 01 or 10 are rejected.
    /// </summary>
    private static bool TryReadDnsName(byte[] buf, ref int pos, out string name)
    {
        name = string.Empty;
        var parts = new List<string>();
        var jumps = 0;
        var continuation = -1;
        while (jumps++ < 16)
        {
            if (pos < 0 || pos >= buf.Length)
                return false;
            var len = buf[pos];
            if (len == 0)
            {
                if (continuation >= 0)
                    break;
                pos++;
                break;
            }

            if ((len & 0xC0) == 0xC0)
            {
                if (pos + 1 >= buf.Length)
                    return false;
                var ofs = ((len & 0x3F) << 8) | buf[pos + 1];
                if (continuation < 0)
                    continuation = pos + 2;
                pos = ofs;
                continue;
            }

            if ((len & 0xC0) != 0)
                return false;
            pos++;
            if (pos + len > buf.Length)
                return false;
            parts.Add(Encoding.UTF8.GetString(buf, pos, len));
            pos += len;
        }

        if (continuation >= 0)
            pos = continuation;

        name = string.Join(".", parts);
        return true;
    }

    private static async Task ResolveMissingAddressesAsync(
        ConcurrentDictionary<string, byte> instances,
        ConcurrentDictionary<string, string> aByHost,
        CancellationToken cancellationToken)
    {
        // Looks up "inst.local" only for instances with no address recorded under their own name,
        // one at a time with a 1.5 s limit each. A hit is stored under both the bare and the
        // .local name, so either form matches later.
        foreach (var inst in instances.Keys)
        {
            if (!string.IsNullOrEmpty(ResolveHostFromTarget(inst, aByHost)))
                continue;
            var ip = await TryResolveInstanceHostAsync(inst, 1500, cancellationToken).ConfigureAwait(false);
            if (!string.IsNullOrEmpty(ip))
            {
                aByHost.TryAdd(inst, ip);
                aByHost.TryAdd(inst + ".local", ip);
            }
        }
    }

    private static void RebuildMap(
        ConcurrentDictionary<string, WifiMdnsEndpoint> map,
        ConcurrentDictionary<string, byte> instances,
        ConcurrentDictionary<string, (int Port, string Target)> srvByInstance,
        ConcurrentDictionary<string, string> aByHost,
        ConcurrentDictionary<string, int> rssiByInstance,
        ConcurrentDictionary<string, string> aliasByInstance)
    {
        // For each instance, the host comes from the SRV target's A record, then from an A record
        // under the instance's own name, then from a scan of A records by their bare names.
        // Instances with no host are logged and skipped, but existing map entries are not removed.
        // The key is host:port, so two instances sharing it leave only the one rebuilt last.
        foreach (var inst in instances.Keys)
        {
            var port = WifiFdTouchClient.DefaultPort;
            var host = string.Empty;
            if (srvByInstance.TryGetValue(inst, out var srv))
            {
                port = srv.Port > 0 ? srv.Port : port;
                host = ResolveHostFromTarget(srv.Target, aByHost);
            }

            if (string.IsNullOrEmpty(host))
                host = ResolveHostFromTarget(inst, aByHost);

            if (string.IsNullOrWhiteSpace(host))
            {
                foreach (var kv in aByHost)
                {
                    var bare = StripLocal(kv.Key);
                    if (bare.Equals(inst, StringComparison.OrdinalIgnoreCase) ||
                        (srvByInstance.TryGetValue(inst, out var srv2) &&
                         bare.Equals(StripLocal(srv2.Target), StringComparison.OrdinalIgnoreCase)))
                    {
                        host = kv.Value;
                        break;
                    }
                }
            }

            if (string.IsNullOrWhiteSpace(host))
            {
                WifiDebugLogger.Log(
                    $"mdns drop no-A inst={inst} srv={(srvByInstance.TryGetValue(inst, out var s) ? s.Target : "-")} a=[{string.Join(",", aByHost.Keys)}]");
                continue;
            }

            int? rssi = rssiByInstance.TryGetValue(inst, out var dbm) ? dbm : null;
            aliasByInstance.TryGetValue(inst, out var alias);
            var key = $"{host}:{port}";
            map[key] = new WifiMdnsEndpoint
            {
                InstanceName = inst,
                Alias = string.IsNullOrWhiteSpace(alias) ? null : alias,
                Host = host,
                Port = port,
                RssiDbm = rssi,
            };
        }
    }

    private static bool TryParseRssiFromTxt(TXTRecord txt, out int rssi)
    {
        // Accepts "rssi=-52" as well as a bare "-52" with no '='; any other key is skipped. The
        // first value between -127 and 31 wins, so "rssi=40" is ignored.
        rssi = 0;
        if (txt.Strings == null)
            return false;
        foreach (var raw in txt.Strings)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var s = raw.Trim();
            var eq = s.IndexOf('=');
            var key = eq < 0 ? string.Empty : s.Substring(0, eq).Trim();
            var val = eq < 0 ? s : s.Substring(eq + 1).Trim();
            if (!string.IsNullOrEmpty(key) &&
                !key.Equals("rssi", StringComparison.OrdinalIgnoreCase))
                continue;
            if (!int.TryParse(val, out var dbm))
                continue;
            if (dbm >= -127 && dbm <= 31)
            {
                rssi = dbm;
                return true;
            }
        }

        return false;
    }

    private static string? TryParseAliasFromTxt(TXTRecord txt)
    {
        // Returns the first alias entry. Key and value both go through DecodeTxtUtf8, and a blank
        // value gives null.
        if (txt.Strings == null)
            return null;
        foreach (var raw in txt.Strings)
        {
            if (string.IsNullOrWhiteSpace(raw))
                continue;
            var s = raw.Trim();
            var eq = s.IndexOf('=');
            if (eq <= 0)
                continue;
            var key = DecodeTxtUtf8(s.Substring(0, eq).Trim());
            if (!key.Equals("alias", StringComparison.OrdinalIgnoreCase))
                continue;
            var val = DecodeTxtUtf8(s.Substring(eq + 1).Trim());
            return string.IsNullOrWhiteSpace(val) ? null : val;
        }

        return null;
    }

    /// <summary>DNS TXT UTF-8 mojibake fix.</summary>
    private static string DecodeTxtUtf8(string? s)
    {
        // If every character is at most 0xFF and at least one is 0x80 or above, the characters are
        // taken as raw bytes and decoded as UTF-8. Example: "Ã©" (0xC3 0xA9) becomes "é". A
        // character above 0xFF means the text is already decoded, so it is returned unchanged.
        if (string.IsNullOrEmpty(s))
            return s!;
        var hasHigh = false;
        foreach (var ch in s)
        {
            if (ch > 0xFF)
                return s;
            if (ch >= 0x80)
                hasHigh = true;
        }

        if (!hasHigh)
            return s;
        var raw = new byte[s.Length];
        for (var i = 0; i < s.Length; i++)
            raw[i] = (byte)s[i];
        try
        {
            return Encoding.UTF8.GetString(raw);
        }
        catch
        {
            return s;
        }
    }

    private static string ResolveHostFromTarget(
        string? target,
        ConcurrentDictionary<string, string> aByHost)
    {
        // A target that is a literal IPv4 address is returned as is. Otherwise it is looked up
        // exactly, then without ".local", then with ".local" added. Example: "host.local."
        // normalizes to "host.local" and is then tried as "host" and as "host.local".
        if (string.IsNullOrWhiteSpace(target))
            return string.Empty;

        target = NormalizeName(target);
        if (IPAddress.TryParse(target, out var direct) &&
            direct.AddressFamily == System.Net.Sockets.AddressFamily.InterNetwork)
            return direct.ToString();

        if (aByHost.TryGetValue(target, out var host))
            return host;

        var bare = StripLocal(target);
        if (aByHost.TryGetValue(bare, out host))
            return host;
        if (aByHost.TryGetValue(bare + ".local", out host))
            return host;

        return string.Empty;
    }

    private static IEnumerable<ResourceRecord> EnumerateRecords(Message msg)
    {
        // Yields answers, then additional records, then authority records, lazily and skipping
        // null sections.
        if (msg.Answers != null)
            foreach (var r in msg.Answers)
                yield return r;
        if (msg.AdditionalRecords != null)
            foreach (var r in msg.AdditionalRecords)
                yield return r;
        if (msg.AuthorityRecords != null)
            foreach (var r in msg.AuthorityRecords)
                yield return r;
    }

    private static bool IsOurServicePtr(PTRRecord ptr) =>
        IsOurServicePtrName(NormalizeName(ptr.Name?.ToString()));

    /// <summary>
    /// Matches the service name with or without ".local", ignoring case.
    /// </summary>
    private static bool IsOurServicePtrName(string name) =>
        name.Equals(ServiceType + ".local", StringComparison.OrdinalIgnoreCase) ||
        name.Equals(ServiceType, StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// True when "._xsboard._tcp" appears anywhere in the name.
    /// </summary>
    private static bool IsOurServiceInstanceName(string full) =>
        full.Contains("._" + ServiceType.TrimStart('_'), StringComparison.OrdinalIgnoreCase);

    /// <summary>
    /// Instance names with this fixed prefix count as ours even without the service marker; the
    /// comparison ignores case.
    /// </summary>
    private static bool IsLikelyOurInstance(string full) =>
        full.StartsWith("Jaltavel-", StringComparison.OrdinalIgnoreCase);

    private static string StripServiceSuffix(string full)
    {
        // "X._xsboard._tcp.local" gives "X". A marker at index 0, with nothing before it, yields
        // no instance. A name without the marker is kept, minus ".local", only if it has the fixed
        // prefix; anything else gives an empty string.
        if (string.IsNullOrEmpty(full))
            return string.Empty;

        var marker = "._" + ServiceType.TrimStart('_');
        var idx = full.IndexOf(marker, StringComparison.OrdinalIgnoreCase);
        if (idx > 0)
            return full.Substring(0, idx);

        if (!IsLikelyOurInstance(full))
            return string.Empty;
        return StripLocal(full);
    }

    private static string StripLocal(string name)
    {
        // Normalizes first, so "host.local." becomes "host" and a trailing dot does not hide the
        // suffix.
        name = NormalizeName(name);
        const string suffix = ".local";
        return name.EndsWith(suffix, StringComparison.OrdinalIgnoreCase)
            ? name.Substring(0, name.Length - suffix.Length)
            : name;
    }

    private static string NormalizeName(string? name)
    {
        // Null or blank gives an empty string; otherwise surrounding whitespace and trailing dots
        // are removed.
        if (string.IsNullOrWhiteSpace(name))
            return string.Empty;
        return name.Trim().TrimEnd('.');
    }
}
