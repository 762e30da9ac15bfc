/*
 * Resolves a board's address and port on Windows through the native DNS API in dnsapi.dll.
 * TryResolveNamedBoardAsync normalizes the name and first runs an asynchronous DNS-SD service
 * resolve for name._xsboard._tcp.local. If that yields nothing, it falls back to a synchronous
 * multicast-only A query for name.local. The service resolve reports through a native callback
 * whose context pointer, a GCHandle value, keys a shared concurrent dictionary, so the callback
 * can find the awaiting TaskCompletionSource. Native buffers, the handle and the dictionary entry
 * are released only after the callback fires or a short grace wait passes.
 */
using System;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Net;
using System.Net.Sockets;

namespace CalmeFen.HidDevice
{
    /// <summary>
    /// Windows DNS API 路径。
    /// </summary>
    internal static class WifiWindowsDnsApi
    {
        private const uint DnsQueryRequestVersion1 = 1u;
        /// <summary>
        /// Status DnsServiceResolve returns when the resolve was accepted and will finish later
        /// through the callback; zero is also accepted as a successful start.
        /// </summary>
        private const int DnsRequestPending = 0x2522;
        private const ushort DnsTypeA = 1;
        private const uint DnsQueryMulticastOnly = 0x40000;
        private const uint DnsQueryTreatAsFqdn = 0x1000;
        /// <summary>
        /// freeType value passed to DnsRecordListFree so the whole linked list returned by
        /// DnsQuery_W is released.
        /// </summary>
        private const int DnsFreeRecordList = 1;

        [DllImport("dnsapi.dll", EntryPoint = "DnsServiceResolve", ExactSpelling = true, CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int DnsServiceResolve(IntPtr request, IntPtr cancel);

        [DllImport("dnsapi.dll", EntryPoint = "DnsServiceResolveCancel", ExactSpelling = true, SetLastError = false)]
        private static extern int DnsServiceResolveCancel(IntPtr cancel);

        [DllImport("dnsapi.dll", EntryPoint = "DnsServiceFreeInstance", ExactSpelling = true, SetLastError = false)]
        private static extern void DnsServiceFreeInstance(IntPtr instance);

        [DllImport("dnsapi.dll", EntryPoint = "DnsQuery_W", CharSet = CharSet.Unicode, SetLastError = false)]
        private static extern int DnsQuery(
            string name,
            ushort type,
            uint options,
            IntPtr extra,
            out IntPtr results,
            IntPtr reserved);

        [DllImport("dnsapi.dll", EntryPoint = "DnsRecordListFree", SetLastError = false)]
        private static extern void DnsRecordListFree(IntPtr records, int freeType);

        /// <summary>
        /// Signature of the native completion routine; its pointer is placed in the request struct,
        /// so the delegate must stay reachable until the callback has run.
        /// </summary>
        [UnmanagedFunctionPointer(CallingConvention.Winapi)]
        private delegate void DnsServiceResolveComplete(uint status, IntPtr pQueryContext, IntPtr pInstance);

        /// <summary>
        /// Managed mirror of the resolve request; sequential layout keeps the field order and
        /// padding the native call reads from the unmanaged buffer.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DnsServiceResolveRequest
        {
            public uint Version;
            public uint InterfaceIndex;
            public IntPtr QueryName;
            public IntPtr ResolveCompletionCallback;
            public IntPtr QueryContext;
        }

        /// <summary>
        /// Read-only view of the instance the callback receives; only the instance name, IPv4
        /// pointer and port are used, and the memory is freed right after reading.
        /// </summary>
        [StructLayout(LayoutKind.Sequential)]
        private struct DnsServiceInstance
        {
            public IntPtr InstanceName;
            public IntPtr HostName;
            public IntPtr Ip4Address;
            public IntPtr Ip6Address;
            public ushort Port;
            public ushort Priority;
            public ushort Weight;
            public uint PropertyCount;
            public IntPtr Keys;
            public IntPtr Values;
        }

        private sealed class ResolveState
        {
            /// <summary>
            /// Continuations run asynchronously so the awaiting code does not resume inline on the
            /// native callback thread while the instance is still being freed.
            /// </summary>
            public readonly TaskCompletionSource<WifiMdnsEndpoint> Tcs =
                new TaskCompletionSource<WifiMdnsEndpoint>(
                    TaskCreationOptions.RunContinuationsAsynchronously);

            /// <summary>
            /// Holds the delegate whose function pointer native code calls; storing it here keeps
            /// it from being collected while the resolve is pending.
            /// </summary>
            public DnsServiceResolveComplete Callback;
        }

        /// <summary>
        /// Maps each GCHandle context pointer to its pending state; the callback looks up here, and
        /// a missing entry means the waiter has already cleaned up.
        /// </summary>
        private static readonly System.Collections.Concurrent.ConcurrentDictionary<IntPtr, ResolveState> LiveResolves =
            new System.Collections.Concurrent.ConcurrentDictionary<IntPtr, ResolveState>();

        public static async Task<WifiMdnsEndpoint> TryResolveNamedBoardAsync(
            string instanceName,
            int timeoutMs,
            System.Threading.CancellationToken cancellationToken = default)
        {
            // A blank normalized name gives null without any native call.
            var name = WifiDeviceManager.NormalizeBoardInstanceName(instanceName);
            if (string.IsNullOrWhiteSpace(name))
            {
                return null;
            }

            var via = await TryDnsServiceResolveAsync(name, timeoutMs, cancellationToken).ConfigureAwait(false);
            if (via != null)
            {
                return via;
            }

            // The A-record fallback carries no port, so the endpoint uses the client's default
            // port.
            var query = TryDnsMulticastA(name);
            if (!string.IsNullOrWhiteSpace(query))
            {
                WifiDebugLogger.Log("dns mcast A " + name + ".local -> " + query);
                return new WifiMdnsEndpoint
                {
                    InstanceName = name,
                    Host = query,
                    Port = WifiFdTouchClient.DefaultPort
                };
            }

            return null;
        }

        private static async Task<WifiMdnsEndpoint> TryDnsServiceResolveAsync(
            string name,
            int timeoutMs,
            System.Threading.CancellationToken cancellationToken)
        {
            var fqdn = name + "._xsboard._tcp.local";
            var state = new ResolveState();
            state.Callback = OnServiceResolved;
            var queryName = Marshal.StringToHGlobalUni(fqdn);
            // One pointer-sized slot that the native resolve fills with its cancel handle; it is
            // zeroed first and passed as is to DnsServiceResolveCancel.
            var cancel = Marshal.AllocHGlobal(IntPtr.Size);
            var requestPtr = Marshal.AllocHGlobal(Marshal.SizeOf<DnsServiceResolveRequest>());
            var gch = GCHandle.Alloc(state);
            var ctx = GCHandle.ToIntPtr(gch);
            LiveResolves[ctx] = state;
            Marshal.WriteIntPtr(cancel, IntPtr.Zero);
            try
            {
                var request = new DnsServiceResolveRequest
                {
                    Version = DnsQueryRequestVersion1,
                    InterfaceIndex = 0,
                    QueryName = queryName,
                    ResolveCompletionCallback = Marshal.GetFunctionPointerForDelegate(state.Callback),
                    QueryContext = ctx
                };
                // fDeleteOld is false because the buffer is freshly allocated and holds no earlier
                // structure.
                Marshal.StructureToPtr(request, requestPtr, false);
                WifiDebugLogger.Log("dns-sd resolve " + fqdn);
                var st = DnsServiceResolve(requestPtr, cancel);
                // Any status other than pending or zero means no callback will come, so the method
                // returns null and lets finally release everything.
                if (st != DnsRequestPending && st != 0)
                {
                    WifiDebugLogger.Log("dns-sd resolve start " + st);
                    return null;
                }

                // The wait has a 400 ms floor: timeoutMs 150 waits 400 ms, while 2000 waits 2000
                // ms. Cancelling the token ends the delay early and takes the same cancel path as
                // a timeout.
                var waitBudget = Math.Max(400, timeoutMs);
                var winner = await Task.WhenAny(state.Tcs.Task, Task.Delay(waitBudget, cancellationToken)).ConfigureAwait(false);
                if (winner != state.Tcs.Task)
                {
                    try
                    {
                        DnsServiceResolveCancel(cancel);
                    }
                    catch
                    {
                    }

                    // After cancelling, up to 800 ms more is allowed for the callback, which may
                    // still deliver a result or report the cancelled status.
                    await Task.WhenAny(state.Tcs.Task, Task.Delay(800)).ConfigureAwait(false);
                    if (!state.Tcs.Task.IsCompleted)
                    {
                        WifiDebugLogger.Log("dns-sd resolve timeout " + fqdn);
                    }
                }

                // A successful task can still hold null when the callback reported no usable
                // instance.
                return state.Tcs.Task.IsCompletedSuccessfully ? state.Tcs.Task.Result : null;
            }
            catch (OperationCanceledException)
            {
                try
                {
                    DnsServiceResolveCancel(cancel);
                }
                catch
                {
                }

                return null;
            }
            catch (DllNotFoundException)
            {
                return null;
            }
            catch (EntryPointNotFoundException)
            {
                WifiDebugLogger.Log("dns-sd resolve API missing");
                return null;
            }
            catch (Exception ex)
            {
                WifiDebugLogger.Log("dns-sd resolve fail " + ex.GetType().Name + ": " + ex.Message);
                return null;
            }
            finally
            {
                // Gives the callback up to 300 ms more before the context and buffers it may still
                // reference are released.
                if (!state.Tcs.Task.IsCompleted)
                {
                    try
                    {
                        await Task.WhenAny(state.Tcs.Task, Task.Delay(300)).ConfigureAwait(false);
                    }
                    catch
                    {
                    }
                }

                // The dictionary entry is removed before the handle is freed, so a late callback
                // finds no state and drops its result instead of reaching freed state.
                LiveResolves.TryRemove(ctx, out _);
                if (gch.IsAllocated)
                {
                    gch.Free();
                }

                Marshal.FreeHGlobal(queryName);
                Marshal.FreeHGlobal(cancel);
                Marshal.FreeHGlobal(requestPtr);
            }
        }

        /// <summary>
        /// Native completion routine: maps the context back to its state, builds an endpoint only
        /// on status zero with a non-null instance, completes the task, and always frees the
        /// instance. TrySetResult is used because the task may complete only once.
        /// </summary>
        private static void OnServiceResolved(uint status, IntPtr pQueryContext, IntPtr pInstance)
        {
            ResolveState state;
            LiveResolves.TryGetValue(pQueryContext, out state);
            try
            {
                WifiMdnsEndpoint endpoint = null;
                if (status == 0 && pInstance != IntPtr.Zero)
                {
                    endpoint = ReadInstance(pInstance);
                }

                if (endpoint != null)
                {
                    WifiDebugLogger.Log($"dns-sd hit {endpoint.InstanceName} {endpoint.Host}:{endpoint.Port}");
                }
                else
                {
                    WifiDebugLogger.Log($"dns-sd resolve done status={status}");
                }

                state?.Tcs.TrySetResult(endpoint);
            }
            catch (Exception ex)
            {
                // A failure while reading the instance still completes the waiter, with null, so
                // it does not sit out the full timeout.
                state?.Tcs.TrySetResult(null);
                WifiDebugLogger.Log("dns-sd callback " + ex.GetType().Name);
            }
            finally
            {
                if (pInstance != IntPtr.Zero)
                {
                    try
                    {
                        DnsServiceFreeInstance(pInstance);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Returns null when the instance has no usable IPv4 address. A port of zero is replaced by
        /// the default port, and a null instance name becomes empty before normalization.
        /// </summary>
        private static WifiMdnsEndpoint ReadInstance(IntPtr pInstance)
        {
            var inst = Marshal.PtrToStructure<DnsServiceInstance>(pInstance);
            var ip = ReadIpv4(inst.Ip4Address);
            if (string.IsNullOrWhiteSpace(ip))
            {
                return null;
            }

            var inst0 = Marshal.PtrToStringUni(inst.InstanceName) ?? string.Empty;
            inst0 = WifiWindowsDnssdBrowserNormalize(inst0);
            var p = inst.Port > 0 ? inst.Port : WifiFdTouchClient.DefaultPort;
            return new WifiMdnsEndpoint
            {
                InstanceName = inst0,
                Host = ip,
                Port = p
            };
        }

        /// <summary>
        /// dns-sd 若带 ._xsboard._tcp.local 后缀，规范为主机名。
        /// </summary>
        private static string WifiWindowsDnssdBrowserNormalize(string raw)
        {
            // Example: "board1._xsboard._tcp.local" loses ".local" to give "board1._xsboard._tcp",
            // then is cut at index 6 to "board1". A name that starts with the service suffix
            // (index 0) is left whole.
            var n = (raw ?? string.Empty).Trim();
            if (n.EndsWith(".local", StringComparison.OrdinalIgnoreCase))
            {
                n = n.Substring(0, n.Length - ".local".Length).TrimEnd('.');
            }
            var di = n.IndexOf("._xsboard._tcp", StringComparison.OrdinalIgnoreCase);
            if (di > 0)
            {
                n = n.Substring(0, di);
            }

            // Falls back to the stripped name when the shared normalizer returns null.
            return WifiDeviceManager.NormalizeBoardInstanceName(n) ?? n;
        }

        private static string ReadIpv4(IntPtr ip4)
        {
            if (ip4 == IntPtr.Zero)
            {
                return null;
            }

            // The four address bytes are read in memory order; BitConverter on little-endian
            // Windows returns them unchanged, giving the dotted address in the right order.
            var raw = Marshal.ReadInt32(ip4);
            var addr = new IPAddress(BitConverter.GetBytes(unchecked((uint)raw)));
            // Loopback addresses are treated as no answer, so they never become a board endpoint.
            if (addr.AddressFamily != AddressFamily.InterNetwork
                || IPAddress.IsLoopback(addr))
            {
                return null;
            }

            return addr.ToString();
        }

        private static string TryDnsMulticastA(string instanceName)
        {
            var probe = instanceName + ".local";
            var results = IntPtr.Zero;
            try
            {
                // Multicast-only limits the query to mDNS on the link, and the FQDN flag stops
                // suffix appending to name.local.
                var err = DnsQuery(
                    probe,
                    DnsTypeA,
                    DnsQueryMulticastOnly | DnsQueryTreatAsFqdn,
                    IntPtr.Zero,
                    out results,
                    IntPtr.Zero);
                if (err != 0)
                {
                    WifiDebugLogger.Log($"dns mcast A {probe} err={err}");
                    return null;
                }

                return FirstARecord(results);
            }
            catch (Exception ex)
            {
                WifiDebugLogger.Log("dns mcast A " + probe + " fail " + ex.GetType().Name);
                return null;
            }
            finally
            {
                // The record list is freed whenever DnsQuery_W set it, including after an error or
                // exception.
                if (results != IntPtr.Zero)
                {
                    try
                    {
                        DnsRecordListFree(results, DnsFreeRecordList);
                    }
                    catch
                    {
                    }
                }
            }
        }

        /// <summary>
        /// Walks the native DNS_RECORD linked list and returns the first A record whose address is
        /// IPv4 and not loopback, or null if none qualifies.
        /// </summary>
        private static string FirstARecord(IntPtr rec)
        {
            const int nextOff = 0;
            // wType follows the pNext and pName pointers: offset 16 on 64-bit and 8 on 32-bit.
            var typeOff = IntPtr.Size * 2;
            // Data starts after the two pointers, then wType, wDataLength, Flags, dwTtl and
            // dwReserved: offset 32 on 64-bit and 24 on 32-bit.
            var dataOff = IntPtr.Size * 2 + 2 + 2 + 4 + 4 + 4;
            while (rec != IntPtr.Zero)
            {
                var next = Marshal.ReadIntPtr(rec, nextOff);
                var type = (ushort)Marshal.ReadInt16(rec, typeOff);
                if (type == DnsTypeA)
                {
                    var raw = Marshal.ReadInt32(rec, dataOff);
                    var a = new IPAddress(BitConverter.GetBytes(unchecked((uint)raw)));
                    if (a.AddressFamily == AddressFamily.InterNetwork && !IPAddress.IsLoopback(a))
                    {
                        return a.ToString();
                    }
                }

                // The next pointer was read before inspecting this record; records of other types,
                // or rejected addresses, just move on to the next one.
                rec = next;
            }

            return null;
        }
    }
}
