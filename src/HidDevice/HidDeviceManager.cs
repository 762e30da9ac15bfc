/*
 * Finds HID touch interfaces through SetupAPI, keeping only paths whose collection name and vendor
 * ID match as a pair. It opens each new path as an HidTouchDevice and registers it with a device
 * index taken from the context. Its frames, eraser hulls and shortcut keys are forwarded to the
 * context only while the path is hardware-verified, with contact IDs shifted by index × 64. All
 * registries (devices, serials, link roles, paused paths) share one lock, and most bulk operations
 * copy the device list under that lock and then do blocking device I/O outside it. When two
 * interfaces report the same USB serial, a thread-pool probe times their responses to pick
 * upstream and downstream, and the downstream one stops delivering input. A disconnect disposes
 * that device, clears its state and un-pauses any twin that shares its serial.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Diagnostics;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen.HidDevice
{
    /// <summary>
    /// Owns every open HidTouchDevice it registers; disposing the manager disposes them all.
    /// </summary>
    public sealed class HidDeviceManager: IDisposable
    {
        /// <summary>
        /// Supplies device indices, the verified-path registry, the publish targets for input
        /// events and the layout cache that scans and disconnects invalidate.
        /// </summary>
        readonly IDeviceManagerContext _ctx;
        /// <summary>
        /// Contact IDs from device index n are shifted by n × 64. For example, index 2 and raw
        /// contact 5 give 133. IDs from different devices stay apart as long as raw IDs stay below
        /// 64.
        /// </summary>
        public const int ContactIdStride = 64;

        internal HidDeviceManager(IDeviceManagerContext context)
        {
            _ctx = context ?? throw new ArgumentNullException(nameof(context));
        }

        /// <summary>
        /// Raised outside the lock after a scan that changed something, after a link probe assigns
        /// roles, and after a disconnect, so handlers may run on a thread-pool or device callback
        /// thread.
        /// </summary>
        public event Action? DeviceListChanged;

        public int ConnectedCount
        {
            get { lock (_lock) return _devices.Count; }
        }

        public bool HasAnyDevice => ConnectedCount > 0;

        /// <summary>
        /// Returns a new list built under the lock, so callers can iterate it while devices connect
        /// or disconnect; the order is dictionary enumeration order.
        /// </summary>
        internal IReadOnlyList<(string path, int index)> GetConnectedPathIndexPairs()
        {
            lock (_lock)
            {
                var list = new List<(string, int)>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                {
                    list.Add((kv.Key, kv.Value.DeviceIndex));
                }
                return list;
            }
        }

        /// <summary>
        /// Each vendor ID is accepted only together with its own collection: 0x1101 with col03, and
        /// 0x1102 with col01.
        /// </summary>
        public const ushort TargetVendorId = 0x1101;
        public const ushort TargetVendorId1102 = 0x1102;
        public const string TargetCollection = "col03";
        public const string TargetCollection1102 = "col01";

        /// <summary>
        /// Pairs an open device with the index it got at registration; the index stays fixed for as
        /// long as the path stays registered.
        /// </summary>
        readonly struct Entry
        {
            public Entry(HidTouchDevice device, int index) { Device = device; DeviceIndex = index; }
            public readonly HidTouchDevice Device;
            public readonly int DeviceIndex;
        }

        readonly object _lock = new();
        /// <summary>
        /// Keyed by device path, compared case-insensitively, like every path-keyed collection
        /// below; holds only devices whose Open succeeded.
        /// </summary>
        readonly Dictionary<string, Entry> _devices = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Stores the raw ReadUsbSerial result, including the parenthesised placeholders, so twin
        /// matching elsewhere must skip values that start with '('.
        /// </summary>
        readonly Dictionary<string, string> _serialByPath = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Serials that already have a queued link probe, so each twin pair is probed once until a
        /// disconnect removes the serial again.
        /// </summary>
        readonly HashSet<string> _linkProbedSerials = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Upstream or downstream roles written by ProbeLinkOrder; paths never probed read as
        /// Unspecified.
        /// </summary>
        readonly Dictionary<string, UsbLinkKind> _linkRoleByPath = new(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Paths whose input is suppressed because the probe marked them as the downstream twin.
        /// </summary>
        readonly HashSet<string> _pausedPaths = new(StringComparer.OrdinalIgnoreCase);

        /// <summary>
        /// A listen result counts only if the two twins' first responses arrived at most 80 ms
        /// apart.
        /// </summary>
        const double LinkGapMaxMs = 80;

        /// <summary>
        /// Devices with custom touch within the last 5000 ms are not sent the C3 ready query.
        /// </summary>
        const int C3QueryTouchSkipMs = 5000;

        /// <summary>
        /// Read without the lock by the probe thread, which checks it between its sleeps.
        /// </summary>
        bool _disposed;

        public static List<string> FindAllDevicePaths()
        {
            var result = new List<string>();
            var classGuid = new Guid();
            // Gets the HID interface class GUID that the device-interface enumeration below is
            // filtered by.
            NativeMethods.HidD_GetHidGuid(out classGuid);

            // DIGCF_PRESENT limits the set to currently attached devices, so unplugged interfaces
            // never come back as paths.
            IntPtr devInfo = NativeMethods.SetupDiGetClassDevs(
                ref classGuid, IntPtr.Zero, IntPtr.Zero,
                NativeMethods.DIGCF_PRESENT | NativeMethods.DIGCF_DEVICEINTERFACE);

            // If the device set cannot be built, an empty list is returned instead of an
            // exception.
            if (devInfo == NativeMethods.INVALID_HANDLE)
                return result;

            try
            {
                uint index = 0;
                // Ends when SetupDiEnumDeviceInterfaces reports no interface at the current index.
                while (true)
                {
                    var ifData = new NativeMethods.SP_DEVICE_INTERFACE_DATA
                    {
                        cbSize = (uint)Marshal.SizeOf<NativeMethods.SP_DEVICE_INTERFACE_DATA>()
                    };

                    if (!NativeMethods.SetupDiEnumDeviceInterfaces(
                        devInfo, IntPtr.Zero, ref classGuid, index, ref ifData))
                        break;

                    // This first call passes no buffer and only obtains the required detail size;
                    // its return value is ignored.
                    NativeMethods.SetupDiGetDeviceInterfaceDetail(
                        devInfo, ref ifData, IntPtr.Zero, 0, out uint wantedSize, IntPtr.Zero);

                    // SetupAPI expects cbSize to be the size of the fixed header, not the whole
                    // struct: 8 in a 64-bit process and 5 in a 32-bit one.
                    var detail = new NativeMethods.SP_DEVICE_INTERFACE_DETAIL_DATA
                    {
                        cbSize = (uint)(IntPtr.Size == 8 ? 8 : 5)
                    };

                    if (NativeMethods.SetupDiGetDeviceInterfaceDetail(
                        devInfo, ref ifData, ref detail, wantedSize, out _, IntPtr.Zero))
                    {
                        string path = detail.DevicePath;

                        // ① 名序过滤 col03
                        bool has03   = path.Contains(TargetCollection,   StringComparison.OrdinalIgnoreCase);
                        bool has01_1 = path.Contains(TargetCollection1102, StringComparison.OrdinalIgnoreCase);
                        // The path test only pre-filters. The vendor check below still rejects a
                        // path with the right collection but the other vendor ID, such as 0x1102
                        // on a col03 path.
                        if (has03 || has01_1)
                        {
                            // ② 厂商 ID 过滤，两个 VID 均匹配
                            using var handle = NativeMethods.CreateFile(
                                path, 0,
                                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                                IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);

                            if (!handle.IsInvalid)
                            {
                                var attrs = new NativeMethods.HIDD_ATTRIBUTES
                                {
                                    Size = (uint)Marshal.SizeOf<NativeMethods.HIDD_ATTRIBUTES>()
                                };

                                if (NativeMethods.HidD_GetAttributes(handle, ref attrs))
                                {
                                    ushort vid = attrs.VendorID;
                                    bool ok = (vid == TargetVendorId   && has03) ||
                                              (vid == TargetVendorId1102 && has01_1);
                                    if (ok)
                                        result.Add(path);
                                }
                            }
                        }
                    }

                    // The index advances even when the detail call fails, so one unreadable
                    // interface does not end the enumeration.
                    index++;
                }
            }
            finally
            {
                // The device information set is freed even if opening a handle or a query throws.
                NativeMethods.SetupDiDestroyDeviceInfoList(devInfo);
            }

            // ③ 同一物理窗如果被系统建了多个 HID 接口，只留 &mi_00 那个
            return KeepOneInterface(result);
        }

        /// <summary>
        /// Drops every path whose interface number is present and non-zero. For example,
        /// "&amp;mi_00" and paths without an "&amp;mi_" token are kept, and "&amp;mi_01" is
        /// dropped.
        /// </summary>
        static List<string> KeepOneInterface(List<string> paths)
        {
            var result = new List<string>(paths.Count);
            foreach (string p in paths)
            {
                if (!TryHidInterfaceNumber(p, out int number) || number == 0)
                    result.Add(p);
            }
            return result;
        }

        /// <summary>
        /// Reads the ASCII digits after the first "&amp;mi_". For example,
        /// "...&amp;mi_02&amp;col03..." gives 2. It returns false if the token is missing or no
        /// digit follows it.
        /// </summary>
        static bool TryHidInterfaceNumber(string path, out int number)
        {
            number = 0;
            int i = path.IndexOf("&mi_", StringComparison.OrdinalIgnoreCase);
            if (i < 0) return false;
            int start = i + 4;
            int end = start;
            while (end < path.Length && (char.IsAsciiDigit(path[end]))) end++;
            return end > start && int.TryParse(path.AsSpan(start, end - start), out number);
        }

        /// <summary>
        /// On failure it returns a placeholder that starts with '(', never an empty string. The
        /// rest of the class treats a leading '(' as "no usable serial".
        /// </summary>
        static string ReadUsbSerial(string path)
        {
            using var handle = NativeMethods.CreateFile(
                path, 0,
                NativeMethods.FILE_SHARE_READ | NativeMethods.FILE_SHARE_WRITE,
                IntPtr.Zero, NativeMethods.OPEN_EXISTING, 0, IntPtr.Zero);

            if (handle.IsInvalid)
                return "(打不开)";

            var sb = new System.Text.StringBuilder(128);
            // The buffer length is given in bytes: 128 UTF-16 characters × 2 = 256.
            bool ok = NativeMethods.HidD_GetSerialNumberString(
                handle, sb, (uint)(sb.Capacity * 2));

            if (!ok)
                return "(无序列号)";

            string s = sb.ToString().Trim();
            return s.Length == 0 ? "(空)" : s;
        }

        public UsbLinkKind GetUsbLinkKind(string? path)
        {
            // Null or empty paths, and paths the link probe never classified, both read as
            // Unspecified.
            if (string.IsNullOrEmpty(path)) return UsbLinkKind.Unspecified;
            lock (_lock)
            {
                return _linkRoleByPath.TryGetValue(path, out UsbLinkKind kind) ? kind : UsbLinkKind.Unspecified;
            }
        }

        // 序列号相同的两只串口连上时各测一遍 0x80 时刻差
        void ScheduleLinkOrderProbe(string serial)
        {
            // Empty serials and failure placeholders never pair devices.
            if (serial.Length == 0 || serial[0] == '(') return;
            lock (_lock)
            {
                // Counts every registered path with this serial; a probe is queued only once at
                // least two exist and the serial was not already probed.
                int twins = 0;
                foreach (KeyValuePair<string, string> kv in _serialByPath)
                {
                    if (string.Equals(kv.Value, serial, StringComparison.OrdinalIgnoreCase)) twins++;
                }
                if (twins < 2) return;
                if (!_linkProbedSerials.Add(serial)) return;
            }
            // Runs on the thread pool because the probe sleeps and waits on device responses,
            // which would otherwise block ScanNow.
            ThreadPool.QueueUserWorkItem(_ => ProbeLinkOrder(serial));
        }

        /// <summary>
        /// Probes one twin pair: each device in turn sends the collaborative-info query, and the
        /// twin whose response arrives first is taken as upstream. The downstream twin is then
        /// paused and its input reports are switched off.
        /// </summary>
        void ProbeLinkOrder(string serial)
        {
            try
            {
                Thread.Sleep(1500);
                // Disposal is checked after each sleep, so a probe queued before Dispose stops
                // without touching devices.
                if (_disposed) return;
                // Uses the first two registered devices with this serial; if one already
                // disconnected, the probe ends without setting roles.
                if (!TryGetSerialPair(serial, out HidTouchDevice devA, out HidTouchDevice devB))
                    return;

                var expect = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
                {
                    devA.DevicePath, devB.DevicePath,
                };

                // A listen counts only if both twins responded and their first responses were at
                // most LinkGapMaxMs apart.
                bool gotA = ListenOrder(devA, expect, out string firstA, out string lastA, out double gapA)
                            && gapA <= LinkGapMaxMs;
                Thread.Sleep(200);
                if (_disposed) return;
                bool gotB = ListenOrder(devB, expect, out string firstB, out string lastB, out double gapB)
                            && gapB <= LinkGapMaxMs;

                string upstream, downstream;
                // If both listens agree on which twin came first, listen A's order is used. If
                // they disagree, the listen with the larger gap wins; for example, gapA = 10 ms
                // and gapB = 30 ms take B's order. If only one listen is valid it is used, and if
                // none is valid no roles are set.
                if (gotA && gotB && string.Equals(firstA, firstB, StringComparison.OrdinalIgnoreCase))
                {
                    upstream = firstA; downstream = lastA;
                }
                else if (gotA && gotB)
                {
                    // 两次先后不一致：取间隔更大的那一次
                    if (gapB > gapA)
                    {
                        upstream = firstB; downstream = lastB;
                    }
                    else
                    {
                        upstream = firstA; downstream = lastA;
                    }
                }
                else if (gotA)
                {
                    upstream = firstA; downstream = lastA;
                }
                else if (gotB)
                {
                    upstream = firstB; downstream = lastB;
                }
                else
                {
                    return;
                }

                lock (_lock)
                {
                    // Checks again under the lock, because either twin may have disconnected
                    // during the probe; downEntry is needed to switch off its input.
                    if (_disposed || !_devices.ContainsKey(upstream) || !_devices.TryGetValue(downstream, out Entry downEntry))
                        return;
                    _linkRoleByPath[upstream] = UsbLinkKind.Upstream;
                    _linkRoleByPath[downstream] = UsbLinkKind.Downstream;
                    // Un-pausing upstream first means a repeat probe that swaps the order leaves
                    // exactly the new downstream paused.
                    _pausedPaths.Remove(upstream);
                    _pausedPaths.Add(downstream);
                    downEntry.Device.AcceptInputReports = false;
                }
                DeviceListChanged?.Invoke();
            }
            catch (Exception ex)
            {
                // Clears the process-wide response hook so an exception cannot leave a listener
                // installed.
                HidTouchDevice.ResponseTap = null;
                CrashLogger.LogException("HID: ProbeLinkOrder", ex);
            }
        }

        /// <summary>
        /// Returns the first two matching devices in dictionary order; a third device with the same
        /// serial is ignored.
        /// </summary>
        bool TryGetSerialPair(string serial, out HidTouchDevice first, out HidTouchDevice second)
        {
            HidTouchDevice? a = null;
            HidTouchDevice? b = null;
            lock (_lock)
            {
                foreach (KeyValuePair<string, Entry> kv in _devices)
                {
                    if (_serialByPath.TryGetValue(kv.Key, out string? s)
                        && string.Equals(s, serial, StringComparison.OrdinalIgnoreCase))
                    {
                        if (a == null) a = kv.Value.Device;
                        else if (b == null) b = kv.Value.Device;
                    }
                }
            }
            if (a == null || b == null)
            {
                first = null!;
                second = null!;
                return false;
            }
            first = a;
            second = b;
            return true;
        }

        /// <summary>
        /// Sends the query through sender and records when each expected path's matching response
        /// first arrives. It reports the earlier and later path and the gap between them in
        /// milliseconds. Because ResponseTap is static, only one listen can be active in the
        /// process at a time.
        /// </summary>
        static bool ListenOrder(
            HidTouchDevice sender,
            HashSet<string> expect,
            out string? earlier,
            out string? later,
            out double gapMs)
        {
            earlier = null;
            later = null;
            gapMs = 0;
            var hits = new List<(string Path, long Ticks)>();
            var gate = new object();
            long origin = 0;

            HidTouchDevice.ResponseTap = (path, buf) =>
            {
                // Only responses whose first three bytes match this header, and only from the two
                // twin paths, are recorded.
                if (buf.Length < 3 || buf[0] != 0xFD || buf[1] != 0xA9 || buf[2] != 0x80)
                    return;
                if (!expect.Contains(path))
                    return;
                long now = Stopwatch.GetTimestamp();
                lock (gate)
                {
                    // An origin of 0 means sending has not started yet, so responses from before
                    // the send are never counted.
                    if (origin == 0 || now < origin) return;
                    hits.Add((path, now));
                }
            };
            try
            {
                // The origin is set under the same gate the hook reads, so the hook never sees a
                // half-written value.
                lock (gate) origin = Stopwatch.GetTimestamp();
                // SendCommand waits up to 800 ms for the sender's own response, and the extra 80
                // ms lets the twin's later response still be caught before the hook is removed.
                sender.SendCommand(HidFdCommandProtocol.BuildQueryCollaborativeInfo(), 800);
                Thread.Sleep(80);
            }
            finally
            {
                HidTouchDevice.ResponseTap = null;
            }

            // 一回包取最早到达；回包做不到微秒对齐，只有差挺大时这个先后才可信
            var early = new Dictionary<string, long>(StringComparer.OrdinalIgnoreCase);
            lock (gate)
            {
                foreach (var h in hits)
                {
                    if (!early.ContainsKey(h.Path)) early[h.Path] = h.Ticks;
                }
            }
            // If fewer than two distinct paths responded, no order can be decided.
            if (early.Count < 2)
                return false;

            var ordered = new List<KeyValuePair<string, long>>(early);
            ordered.Sort((a, b) => a.Value.CompareTo(b.Value));
            earlier = ordered[0].Key;
            later = ordered[1].Key;
            // Converts Stopwatch ticks to milliseconds. For example, 250,000 ticks at a frequency
            // of 10,000,000 gives 25 ms.
            gapMs = (ordered[1].Value - ordered[0].Value) * 1000.0 / Stopwatch.Frequency;
            return true;
        }

        /// <summary>
        /// Registers newly present interfaces, verifies them, wires their events and schedules twin
        /// probes. It then retries verification for devices that are still unverified. It pulses
        /// the passthrough lamp if an interactive device became ready, and raises DeviceListChanged
        /// if anything changed. Paths that have vanished are not removed here; removal happens only
        /// through each device's Disconnected event.
        /// </summary>
        public void ScanNow()
        {
            if (_disposed) return;

            bool changed = false;
            bool starflashReady = false;
            List<string> present;
            try
            {
                present = FindAllDevicePaths();
            }
            catch (Exception ex)
            {
                // An enumeration failure is logged and treated as "nothing present", so the scan
                // still finishes.
                CrashLogger.LogException("HID: ScanNow FindAllDevicePaths", ex);
                present = new List<string>();
            }
            foreach (string path in present)
            {
                lock (_lock)
                {
                    // This is only a quick skip; Open runs outside the lock, so registration below
                    // must check again.
                    if (_devices.ContainsKey(path)) continue;
                }

                var dev = new HidTouchDevice(path);
                if (!dev.Open())
                {
                    dev.Dispose();
                    continue;
                }

                int devIdx;
                lock (_lock)
                {
                    // Another scan may have registered the same path while this one was opening
                    // it; the later handle is disposed and the earlier entry is kept.
                    if (_devices.ContainsKey(path))
                    {
                        dev.Dispose();
                        continue;
                    }
                    // An index is allocated only after Open succeeds, so failed opens use up no
                    // index.
                    devIdx = _ctx.AllocateDeviceIndex();
                    _devices[path] = new Entry(dev, devIdx);
                }

                string serial = ReadUsbSerial(path);
                // The device gets an empty serial for placeholders, while _serialByPath keeps the
                // raw text for twin matching.
                dev.UsbSerial = serial.Length > 0 && serial[0] != '(' ? serial : string.Empty;
                lock (_lock)
                {
                    _serialByPath[path] = serial;
                }
                // Verification blocks for up to 2000 ms per device. Input is accepted only when
                // the device is verified and not paused as a downstream twin.
                bool hwOk = TryPromoteHardwareVerified(dev, path);
                dev.AcceptInputReports = hwOk && !IsInputPaused(path);
                if (hwOk && IsInteractive(dev)) starflashReady = true;
                // For example, device index 1 gives an offset of 64, so its raw contact 3 is
                // published as 67.
                int contactOffset = devIdx * ContactIdStride;
                string pathCapture = path;
                dev.FrameReceived += frame =>
                {
                    // Verification is checked on every event, so a path later removed from the
                    // verified set stops publishing even though the handler stays attached.
                    if (!_ctx.IsVerifiedPath(pathCapture))
                        return;

                    _ctx.PublishFrameReceived(devIdx, TouchFrameRemap.RemapContactIds(frame, contactOffset));
                    // The side channel receives the raw frame with unshifted contact IDs, keyed by
                    // path.
                    CalmeFen.Test.HidRawLanFrameSideChannel.Publish(pathCapture, frame);
                };
                dev.EraserHullReceived += hull =>
                {
                    if (!_ctx.IsVerifiedPath(pathCapture))
                        return;

                    _ctx.PublishEraserHullReceived(devIdx, hull.WithContactId(hull.ContactId + contactOffset));
                };
                dev.ShortcutKeyReceived += key =>
                {
                    if (!_ctx.IsVerifiedPath(pathCapture))
                        return;

                    _ctx.PublishShortcutKeyReceived(devIdx, key);
                };
                dev.Disconnected += () => HandleDisconnected(path);

                // This runs after the serial is stored, so the twin count includes this path.
                ScheduleLinkOrderProbe(serial);
                changed = true;
            }

            if (RetryVerifyUnverifiedConnectedDevices(present, ref starflashReady))
                changed = true;

            if (starflashReady)
                PulsePassthroughLamp();

            if (changed)
            {
                HidRefreshTrace.Log("HidDeviceManager.ScanNow: changed → Invalidate+DeviceListChanged");
                _ctx.InvalidateLayoutCache("HID ScanNow changed");
                DeviceListChanged?.Invoke();
            }
            else
            {
                HidRefreshTrace.Log("HidDeviceManager.ScanNow: no change");
            }
        }

        /// <summary>已连接但仍未通过 BF 硬件识别：每轮再试（上次查询可能被下载流程打断）。</summary>
        bool RetryVerifyUnverifiedConnectedDevices(List<string> presentPaths, ref bool starflashReady)
        {
            // Only paths seen in this enumeration are retried, so a device that is no longer
            // listed is not queried.
            var present = new HashSet<string>(presentPaths, StringComparer.OrdinalIgnoreCase);
            List<(string Path, HidTouchDevice Dev)> pending;
            lock (_lock)
            {
                pending = new List<(string, HidTouchDevice)>();
                foreach (KeyValuePair<string, Entry> kv in _devices)
                {
                    if (!present.Contains(kv.Key)) continue;
                    if (_ctx.IsVerifiedPath(kv.Key)) continue;
                    if (!kv.Value.Device.IsConnected) continue;
                    pending.Add((kv.Key, kv.Value.Device));
                }
            }

            bool any = false;
            foreach ((string path, HidTouchDevice dev) in pending)
            {
                // Verification is checked again, because another caller may have verified the path
                // after the snapshot was taken.
                if (_ctx.IsVerifiedPath(path)) continue;
                if (TryPromoteHardwareVerified(dev, path))
                {
                    dev.AcceptInputReports = !IsInputPaused(path);
                    any = true;
                    if (IsInteractive(dev)) starflashReady = true;
                }
            }
            return any;
        }

        /// <summary>发 BF 硬件识别，过了就登记。</summary>
        bool TryPromoteHardwareVerified(HidTouchDevice dev, string path)
        {
            try
            {
                // Blocks for up to 2000 ms; anything other than an explicit true, including a
                // missing value, counts as not verified.
                HidDeviceInfo info = dev.RefreshCachedDeviceInfo(2000);
                if (info.HardwareVerified != true)
                    return false;
                _ctx.AddVerifiedPath(path);
                return true;
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("HID: HardwareVerify path=" + path, ex);
                return false;
            }
        }

        /// <summary>
        /// Does nothing unless some registered device is interactive and DeviceManager supplies a
        /// lamp value.
        /// </summary>
        public void PulsePassthroughLamp()
        {
            if (!HasInteractiveDevice())
                return;
            if (!DeviceManager.TryGetPassthroughLamp(out byte lamp))
                return;
            SendLampToPassthrough(lamp);
        }

        bool HasInteractiveDevice()
        {
            lock (_lock)
            {
                foreach (Entry e in _devices.Values)
                {
                    if (IsInteractive(e.Device))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Reads only cached info and does no device I/O; a device whose info was never cached
        /// counts as not interactive.
        /// </summary>
        static bool IsInteractive(HidTouchDevice dev) =>
            dev.GetCachedDeviceInfo()?.CollaborativeInfo?.SupportsInteractive == true;

        /// <summary>
        /// Sends one lamp command to each interactive device, waiting up to 300 ms for each. A
        /// failure is logged and the loop moves on to the next device.
        /// </summary>
        public void SendLampToPassthrough(byte lamp)
        {
            List<HidTouchDevice> all;
            lock (_lock)
            {
                if (_devices.Count == 0) return;
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            foreach (HidTouchDevice dev in all)
            {
                // 只发给缓存里确认支持交互的设备
                HidDeviceInfo? info = dev.GetCachedDeviceInfo();
                if (info == null || info.CollaborativeInfo?.SupportsInteractive != true)
                    continue;
                try { dev.SetLamp(lamp, timeoutMs: 300); }
                catch (Exception ex) { CrashLogger.LogException("HID: SetLamp", ex); }
            }
        }

        /// <summary>缓存里的无线类型（C1/C2 报字 / C3 查 / 反射表报拿到），没缓存返回 None。</summary>
        internal XsWirelessKind GetWirelessKind(string path)
        {
            // Unknown paths and devices without cached collaborative info both give None.
            if (!TryGetTouchDevice(path, out HidTouchDevice? dev) || dev == null)
                return XsWirelessKind.None;
            return dev.GetCachedDeviceInfo()?.CollaborativeInfo?.WirelessKind ?? XsWirelessKind.None;
        }

        /// <summary>
        /// 向支持交互的 C3 接收头查询就绪状态；近期有自定义触摸的设备跳过。
        /// </summary>
        public void PulseC3HostPresence()
        {
            // When the C3 feature is disabled, no query is sent at all.
            if (!C3Wireless.Enabled)
                return;

            List<HidTouchDevice> all;
            lock (_lock)
            {
                if (_devices.Count == 0) return;
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }

            foreach (HidTouchDevice dev in all)
            {
                WbCollaborativeInfo? info = dev.GetCachedDeviceInfo()?.CollaborativeInfo;
                // Only interactive devices whose cached wireless kind is C3 are queried.
                if (info?.SupportsInteractive != true || info.WirelessKind != XsWirelessKind.C3)
                    continue;
                if (dev.HasRecentCustomTouch(C3QueryTouchSkipMs))
                    continue;
                try { dev.QueryC3Ready(timeoutMs: 800); }
                catch (Exception ex) { CrashLogger.LogException("HID: PulseC3HostPresence", ex); }
            }
        }

        /// <summary>
        /// USB 快照：猜板名用的两个事实。
        /// C3 就绪但缺少无线状态时先查一遍。
        /// </summary>
        internal List<UsbWifiFact> ListUsbWifiFacts(bool queryMissing)
        {
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }

            var list = new List<UsbWifiFact>(all.Count);
            foreach (HidTouchDevice dev in all)
            {
                if (!dev.IsConnected) continue;
                HidDeviceInfo? info = dev.GetCachedDeviceInfo();
                // A failed query is logged, and the fact is still added with whatever the cache
                // holds.
                if (queryMissing && info is { C3Ready: true } &&
                    !dev.TryGetWifiBoardStatus(out _))
                {
                    try { dev.QueryWifiStaConnected(timeoutMs: 800, out _, preferWifiTable: false); }
                    catch (Exception ex) { CrashLogger.LogException("HID: QueryWifiStaConnected", ex); }
                }
                bool aliasKnown = dev.TryGetWifiAliasFromReady(out string? alias);
                bool hasStatus = dev.TryGetWifiBoardStatus(out WifiBoardStatus status);
                list.Add(new UsbWifiFact
                {
                    Checksum = info?.Checksum ?? 0,
                    AliasKnown = aliasKnown,
                    Alias = string.IsNullOrWhiteSpace(alias) ? null : alias,
                    HasStatus = hasStatus,
                    Status = status,
                });
            }
            return list;
        }

        internal readonly struct UsbWifiFact
        {
            public ushort Checksum { get; init; }
            public bool AliasKnown { get; init; }
            public string? Alias { get; init; }
            public bool HasStatus { get; init; }
            public WifiBoardStatus Status { get; init; }
        }

        /// <summary>
        /// Returns the alias of the first device that has one, searched in dictionary order under
        /// the lock.
        /// </summary>
        public bool TryGetWifiAliasFromReady(out string? alias)
        {
            alias = null;
            lock (_lock)
            {
                foreach (KeyValuePair<string, Entry> kv in _devices)
                {
                    if (kv.Value.Device.TryGetWifiAliasFromReady(out alias))
                        return true;
                }
            }
            return false;
        }

        /// <summary>
        /// 按 USB checksum 精确配对；任一方 checksum 缺失时按 host 与板子 IP 兜底。
        /// </summary>
        internal void RememberWifiAliasForBoard(string alias, ushort checksum, string? host)
        {
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            foreach (HidTouchDevice dev in all)
            {
                if (!dev.IsConnected) continue;
                ushort own = dev.GetCachedDeviceInfo()?.Checksum ?? 0;
                bool match;
                if (checksum != 0 && own != 0)
                {
                    match = own == checksum;
                }
                else
                {
                    match = !string.IsNullOrWhiteSpace(host) &&
                            dev.TryGetWifiBoardStatus(out WifiBoardStatus st) &&
                            st.Connected &&
                            WifiFdTouchClient.TryParseIpv4(st.IpAddress, out string ip) &&
                            ip.Equals(host, StringComparison.OrdinalIgnoreCase);
                }
                if (match)
                    dev.RememberWifiAlias(alias);
            }
        }

        /// <summary>
        /// Gives the same alias to every registered device, connected or not.
        /// </summary>
        public void RememberWifiAlias(string alias)
        {
            lock (_lock)
            {
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    kv.Value.Device.RememberWifiAlias(alias);
            }
        }

        /// <summary>
        /// Refreshes the devices one after another, so the total time can reach timeoutMs × device
        /// count; a failure on one device does not stop the others.
        /// </summary>
        public void RefreshConnectedDevicesCachedInfo(int timeoutMs = 2000)
        {
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            foreach (HidTouchDevice dev in all)
            {
                try { dev.RefreshCachedDeviceInfo(timeoutMs); }
                catch (Exception ex)
                {
                    CrashLogger.LogException("HID: RefreshConnectedDevicesCachedInfo path=" + dev.DevicePath, ex);
                }
            }
        }

        /// <summary>
        /// Tries the connected devices in dictionary order and returns the first non-null response;
        /// the devices after it are not sent the command.
        /// </summary>
        public byte[]? SendFdCommand(byte[] command, int timeoutMs = 3000)
        {
            if (command == null || command.Length == 0)
                return null;
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            foreach (HidTouchDevice dev in all)
            {
                if (!dev.IsConnected) continue;
                try
                {
                    byte[]? resp = dev.SendCommand(command, timeoutMs);
                    if (resp != null)
                        return resp;
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("HID: SendFdCommand path=" + dev.DevicePath, ex);
                }
            }
            return null;
        }

        /// <summary>
        /// Returns null for an unknown or disconnected path, for a failed send and for an empty
        /// command, so callers cannot tell these cases apart.
        /// </summary>
        public byte[]? SendFdCommand(string? devicePath, byte[] command, int timeoutMs = 3000)
        {
            if (string.IsNullOrEmpty(devicePath) || command == null || command.Length == 0)
                return null;
            if (!TryGetTouchDevice(devicePath, out HidTouchDevice? dev) || dev == null || !dev.IsConnected)
                return null;
            try { return dev.SendCommand(command, timeoutMs); }
            catch (Exception ex)
            {
                CrashLogger.LogException("HID: SendFdCommand path=" + devicePath, ex);
                return null;
            }
        }

        /// <summary>每个交互设备都收同一条回包判定。</summary>
        internal bool SendFdToEachInteractive(byte[] command, int timeoutMs,
                                              Func<byte[]?, bool> accepted,
                                              XsWirelessKind? onlyKind = null)
        {
            if (command == null || command.Length == 0)
                return false;
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            // 两个串口发到板子端不是一秒响应：串行发则后一个的读取窗整体后移，
            // 误判不确定。并发独立各自读自己的句柄。
            int any = 0;
            Parallel.ForEach(all, dev =>
            {
                if (!dev.IsConnected) return;
                WbCollaborativeInfo? info = dev.GetCachedDeviceInfo()?.CollaborativeInfo;
                if (info?.SupportsInteractive != true) return;
                if (onlyKind.HasValue && info.WirelessKind != onlyKind.Value) return;
                try
                {
                    byte[]? resp = dev.SendCommand(command, timeoutMs);
                    if (accepted(resp))
                        Interlocked.Exchange(ref any, 1);
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("HID: SendFdToEachInteractive path=" + dev.DevicePath, ex);
                }
            });
            return any != 0;
        }

        /// <summary>
        /// Reports the cached status of the first connected device that has one; no device is
        /// queried.
        /// </summary>
        public bool TryGetCachedWifiBoardStatus(out WifiBoardStatus status)
        {
            status = default;
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            foreach (HidTouchDevice dev in all)
            {
                if (!dev.IsConnected) continue;
                if (dev.TryGetWifiBoardStatus(out status))
                    return true;
            }
            return false;
        }

        /// <summary>是否已有 C3 接收头上线并可申请预集配入网。</summary>
        public bool HasC3ReadyUsbDevice()
        {
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            foreach (HidTouchDevice dev in all)
            {
                if (!dev.IsConnected) continue;
                HidDeviceInfo? info = dev.GetCachedDeviceInfo();
                if (info?.C3Ready == true)
                    return true;
            }
            return false;
        }

        /// <summary>
        /// 对所有已连接设备统一写物体形状开关。
        /// </summary>
        public void ApplyObjectShapeEnAllConnected(bool enabled, int timeoutMs = 2000)
        {
            List<HidTouchDevice> all;
            lock (_lock)
            {
                all = new List<HidTouchDevice>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    all.Add(kv.Value.Device);
            }
            foreach (HidTouchDevice dev in all)
            {
                if (!dev.IsConnected) continue;
                try
                {
                    // Each device gets its own copy of the requested value, because
                    // TryObjectShapeEn takes it by reference.
                    bool v = enabled;
                    dev.TryObjectShapeEn(ref v, writeIfChanged: true, timeoutMs: timeoutMs);
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("HID: ApplyObjectShapeEnAllConnected path=" + dev.DevicePath, ex);
                }
            }
        }

        /// <summary>
        /// Uses each device's cached info, or a minimal entry holding only path and connection
        /// state, and adds the serial, link role and paused flag. If reading a device throws, an
        /// entry marked connected is still added, so every registered path appears in the list.
        /// </summary>
        public List<HidDeviceInfo> GetConnectedDeviceList()
        {
            List<(string Path, HidTouchDevice Dev)> snap;
            lock (_lock)
            {
                snap = new List<(string Path, HidTouchDevice Dev)>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    snap.Add((kv.Key, kv.Value.Device));
            }
            var list = new List<HidDeviceInfo>(snap.Count);
            foreach ((string path, HidTouchDevice dev) in snap)
            {
                try
                {
                    HidDeviceInfo info = dev.GetCachedDeviceInfo() ?? new HidDeviceInfo
                    {
                        DevicePath = path,
                        IsConnected = dev.IsConnected,
                    };
                    info.UsbSerial = dev.UsbSerial;
                    info.LinkKind = GetUsbLinkKind(path);
                    info.InputPaused = IsInputPaused(path);
                    list.Add(info);
                }
                catch
                {
                    list.Add(new HidDeviceInfo
                    {
                        DevicePath = path,
                        IsConnected = true,
                        UsbSerial = dev.UsbSerial,
                        LinkKind = GetUsbLinkKind(path),
                        InputPaused = IsInputPaused(path),
                    });
                }
            }
            return list;
        }

        public bool TryGetTouchDevice(string? path, out HidTouchDevice? device)
        {
            device = null;
            if (string.IsNullOrEmpty(path)) return false;
            lock (_lock)
            {
                if (_devices.TryGetValue(path, out Entry e))
                {
                    device = e.Device;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Searches all entries linearly; an index with no registered device gives null.
        /// </summary>
        public string? GetDevicePathByIndex(int devIdx)
        {
            lock (_lock)
            {
                foreach (KeyValuePair<string, Entry> kv in _devices)
                {
                    if (kv.Value.DeviceIndex == devIdx)
                        return kv.Key;
                }
            }
            return null;
        }

        public bool TryGetDeviceIndexByPath(string? path, out int deviceIndex)
        {
            deviceIndex = 0;
            if (string.IsNullOrEmpty(path)) return false;
            lock (_lock)
            {
                if (_devices.TryGetValue(path, out Entry e))
                {
                    deviceIndex = e.DeviceIndex;
                    return true;
                }
            }
            return false;
        }

        /// <summary>#n 按当前连接顺序序号，名称为 ProductString。</summary>
        public List<(int DeviceIndex, string Display)> GetConnectedDeviceDisplayList()
        {
            List<(string Path, int Index)> snap;
            lock (_lock)
            {
                snap = new List<(string, int)>(_devices.Count);
                foreach (KeyValuePair<string, Entry> kv in _devices)
                    snap.Add((kv.Key, kv.Value.DeviceIndex));
            }
            var list = new List<(int, string)>(snap.Count);
            for (int i = 0; i < snap.Count; i++)
            {
                (string path, int idx) = snap[i];
                int displayNum = i + 1;
                string display;
                try
                {
                    HidTouchDevice? dev = null;
                    // The device is looked up again, because it may have disconnected since the
                    // snapshot was taken.
                    lock (_lock)
                    {
                        if (_devices.TryGetValue(path, out Entry e))
                            dev = e.Device;
                    }
                    if (dev != null)
                    {
                        HidDeviceInfo info = dev.GetQuickInfo();
                        display = string.IsNullOrWhiteSpace(info.ProductName)
                            ? $"设备 #{displayNum}"
                            : $"#{displayNum} {info.ProductName}";
                    }
                    else
                    {
                        display = $"设备 #{displayNum}";
                    }
                }
                catch
                {
                    display = $"设备 #{displayNum}";
                }
                list.Add((idx, display));
            }
            return list;
        }

        /// <summary>
        /// Each round queries the registered paths not yet queried, for at most 8 rounds; display
        /// numbers continue from the result count. Afterwards, entries whose path was unregistered
        /// along the way are dropped, so numbers can have gaps. For example, if three devices are
        /// queried and the second then disconnects, the result shows #1 and #3.
        /// </summary>
        public List<DeviceLayoutInfo> QueryConnectedLayouts()
        {
            var keepPaths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<DeviceLayoutInfo>();
            // 探活过程会拆掉已失联的设备；每轮取最新快照直到无新增
            for (int round = 0; round < 8; round++)
            {
                List<(string Path, int Index)> snap;
                lock (_lock)
                {
                    snap = new List<(string, int)>();
                    foreach (KeyValuePair<string, Entry> kv in _devices)
                    {
                        if (!keepPaths.Contains(kv.Key))
                            snap.Add((kv.Key, kv.Value.DeviceIndex));
                    }
                }
                if (snap.Count == 0)
                    break;
                foreach ((string path, int idx) in snap)
                {
                    keepPaths.Add(path);
                    result.Add(QueryOneConnectedLayout(path, idx, result.Count + 1));
                }
            }
            HashSet<string> stillConnected;
            lock (_lock)
                stillConnected = new HashSet<string>(_devices.Keys, StringComparer.OrdinalIgnoreCase);
            result.RemoveAll(info => string.IsNullOrEmpty(info.DevicePath)
                                     || !stillConnected.Contains(info.DevicePath));
            return result;
        }

        /// <summary>
        /// Uses the cached info when it says the device is connected, and otherwise refreshes it,
        /// waiting up to 2000 ms. Board position and interactivity come only from a verified,
        /// unpaused device, so a paused twin reports None and non-interactive. If anything throws,
        /// the entry keeps zero size and the default name.
        /// </summary>
        DeviceLayoutInfo QueryOneConnectedLayout(string path, int idx, int displayNum)
        {
            WbCollaborativeInfo? collab = null;
            string displayName = $"设备 #{displayNum}";
            string productName = string.Empty;
            int widthMm = 0, heightMm = 0;
            bool verified = false;
            try
            {
                HidTouchDevice? dev = null;
                lock (_lock)
                {
                    if (_devices.TryGetValue(path, out Entry e))
                        dev = e.Device;
                }
                if (dev != null)
                {
                    HidDeviceInfo? cached = dev.GetCachedDeviceInfo();
                    HidDeviceInfo info = cached != null && cached.IsConnected
                        ? cached
                        : dev.RefreshCachedDeviceInfo(2000);
                    widthMm = info.WidthMm;
                    heightMm = info.HeightMm;
                    verified = _ctx.IsVerifiedPath(path);
                    if (verified && !IsInputPaused(path))
                        collab = info.CollaborativeInfo;
                    if (!string.IsNullOrWhiteSpace(info.ProductName))
                    {
                        productName = info.ProductName.Trim();
                        displayName = $"#{displayNum} {productName}";
                    }
                }
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("HID: QueryConnectedLayouts path=" + path, ex);
            }
            return new DeviceLayoutInfo
            {
                DeviceIndex = idx,
                DevicePath = path,
                Position = verified ? (collab?.BoardPosition ?? BoardPosition.None) : BoardPosition.None,
                SupportsInteractive = verified && (collab?.SupportsInteractive == true),
                HardwareVerified = verified,
                DisplayName = displayName,
                ProductName = productName,
                WidthMm = widthMm,
                HeightMm = heightMm,
            };
        }

        /// <summary>
        /// Runs from a device's Disconnected event. It disposes and unregisters the device and
        /// forgets its pause and serial, which lets a future twin pair be probed again. Any paused
        /// twin with the same serial is un-paused and, if verified, starts accepting input again.
        /// The verified-path removal, the cache invalidation and the event all happen outside the
        /// lock.
        /// </summary>
        void HandleDisconnected(string path)
        {
            HidTouchDevice? promotedTwin = null;
            lock (_lock)
            {
                if (_devices.TryGetValue(path, out Entry e))
                {
                    e.Device.Dispose();
                    _devices.Remove(path);
                }
                _pausedPaths.Remove(path);
                if (_serialByPath.TryGetValue(path, out string? serial))
                {
                    _serialByPath.Remove(path);
                    _linkProbedSerials.Remove(serial);
                    foreach (KeyValuePair<string, string> kv in _serialByPath)
                    {
                        if (!string.Equals(kv.Value, serial, StringComparison.OrdinalIgnoreCase)) continue;
                        // The twin's pause is removed even if it has no device entry; only a
                        // registered twin is promoted, and if several match, the last one wins.
                        if (!_pausedPaths.Remove(kv.Key) || !_devices.TryGetValue(kv.Key, out Entry twinEntry)) continue;
                        promotedTwin = twinEntry.Device;
                    }
                }
            }
            if (promotedTwin != null && _ctx.IsVerifiedPath(promotedTwin.DevicePath))
                promotedTwin.AcceptInputReports = true;
            _ctx.RemoveVerifiedPath(path);
            _ctx.InvalidateLayoutCache("HID HandleDisconnected");
            DeviceListChanged?.Invoke();
        }

        /// <summary>把板位记到同一 USB 序列号下处于暂停的孪生句柄上。</summary>
        public void RememberPausedTwinBoardPosition(string path, BoardPosition position)
        {
            if (string.IsNullOrEmpty(path)) return;
            List<HidTouchDevice> twins = new();
            lock (_lock)
            {
                if (!_serialByPath.TryGetValue(path, out string? serial)) return;
                foreach (KeyValuePair<string, string> kv in _serialByPath)
                {
                    if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(kv.Value, serial, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!_pausedPaths.Contains(kv.Key)) continue;
                    if (_devices.TryGetValue(kv.Key, out Entry twinEntry))
                        twins.Add(twinEntry.Device);
                }
            }
            foreach (HidTouchDevice dev in twins)
                dev.RememberBoardPosition(position);
        }

        /// <summary>按已验证路径与暂停状态同步各设备的 AcceptInputReports。</summary>
        internal void SyncAcceptInputFromVerifiedPaths()
        {
            // The context is queried while holding the lock, so the verified state cannot change
            // between reading it and setting AcceptInputReports for that device.
            lock (_lock)
            {
                foreach (KeyValuePair<string, Entry> kv in _devices)
                {
                    bool verified = _ctx.IsVerifiedPath(kv.Key);
                    kv.Value.Device.AcceptInputReports = verified && !_pausedPaths.Contains(kv.Key);
                }
            }
        }

        public void Dispose()
        {
            // The flag is set before the lock, so a running probe sees it and stops. Devices are
            // disposed outside the lock, after the registry has been cleared.
            if (_disposed) return;
            _disposed = true;

            List<Entry> snapshot;
            lock (_lock)
            {
                snapshot = new List<Entry>(_devices.Values);
                _devices.Clear();
            }

            foreach (Entry entry in snapshot)
                entry.Device.Dispose();
        }

        bool IsInputPaused(string path)
        {
            if (string.IsNullOrEmpty(path)) return false;
            // Null or empty paths are never paused.
            lock (_lock) return _pausedPaths.Contains(path);
        }

        /// <summary>活跃板的发灯目标改为同序列号的暂停板；没有暂停孪生时用原路径。</summary>
        internal string LampTargetPath(string path)
        {
            // A path that is already paused is its own target. For an active path, the first
            // paused twin with the same usable serial is returned; for example, upstream A with a
            // paused twin B gives B.
            if (string.IsNullOrEmpty(path) || IsInputPaused(path)) return path;
            lock (_lock)
            {
                if (!_serialByPath.TryGetValue(path, out string? serial) || serial.Length == 0 || serial[0] == '(')
                    return path;
                foreach (KeyValuePair<string, string> kv in _serialByPath)
                {
                    if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (string.Equals(kv.Value, serial, StringComparison.OrdinalIgnoreCase)
                        && _pausedPaths.Contains(kv.Key))
                        return kv.Key;
                }
            }
            return path;
        }

        /// <summary>
        /// Uses the same twin rules as LampTargetPath, but only reports whether such a paused twin
        /// exists.
        /// </summary>
        bool HasPausedTwin(string path)
        {
            lock (_lock)
            {
                if (!_serialByPath.TryGetValue(path, out string? serial) || serial.Length == 0 || serial[0] == '(')
                    return false;
                foreach (KeyValuePair<string, string> kv in _serialByPath)
                {
                    if (string.Equals(kv.Key, path, StringComparison.OrdinalIgnoreCase)) continue;
                    if (!string.Equals(kv.Value, serial, StringComparison.OrdinalIgnoreCase)) continue;
                    if (_pausedPaths.Contains(kv.Key))
                        return true;
                }
            }
            return false;
        }
    }
}
