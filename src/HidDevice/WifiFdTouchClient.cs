/*
 * Connects to a board over TCP, accepting only a non-loopback IPv4 address, then runs a background
 * loop that reads fixed 64-byte frames and sends each one to shortcut, touch or command-response
 * handling. Commands pass through a one-permit gate, so only one is in flight at a time. Each
 * command is padded to 64 bytes and written, and the caller then waits on a completion source. The
 * read loop completes that source when a frame with the matching opcode arrives, and disconnect or
 * the end of the loop completes it with null. ConnectAsync must succeed before any command returns
 * anything but null.
 */
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen.HidDevice;

/// <summary>
/// Wi-Fi 连接板子：通过 TCP 传输 FD touch 帧与 PC 命令。
///
/// 每条消息固定 64 字节，一条 HID 消息对应一个 TCP 帧。
/// </summary>
public sealed class WifiFdTouchClient : IDisposable
{
    /// <summary>
    /// Guards _touchParser, which the read loop feeds while ConnectAsync and Disconnect reset it
    /// from other threads.
    /// </summary>
    private readonly object _parserLock = new object();
    /// <summary>
    /// Guards _responseWaiter and _pendingOpcode as a pair, so they are always set and cleared
    /// together.
    /// </summary>
    private readonly object _responseLock = new object();
    /// <summary>
    /// One permit, taken by both the blocking and the async send paths.
    /// </summary>
    private readonly SemaphoreSlim _sendGate = new SemaphoreSlim(initialCount: 1, maxCount: 1);
    private readonly HidFdTouchFrameParser _touchParser = new HidFdTouchFrameParser();

    private TcpClient? _tcp;
    private NetworkStream? _stream;
    private CancellationTokenSource? _cts;
    private Task? _readTask;
    /// <summary>
    /// Non-null only while a command is waiting for its response frame.
    /// </summary>
    private TaskCompletionSource<byte[]?>? _responseWaiter;
    private byte? _pendingOpcode;
    private bool _disposed;

    public const int DefaultPort = 27015;

    /// <summary>
    /// Both the socket and a stream must be present; after Disconnect the stream is null, so this
    /// is false.
    /// </summary>
    public bool IsConnected => _tcp?.Connected == true && _stream != null;

    public string? RemoteEndpoint { get; private set; }

    /// <summary>最近一次命令往返耗时 (ms)，未连接或无响应时为 0。</summary>
    public int LastCommandRttMs { get; private set; }

    public event Action<HidTouchFrame>? TouchFrameReceived;
    public event Action<byte>? ShortcutKeyReceived;
    public event Action? Disconnected;

    /// <summary>host 只接受非回环的 IPv4 地址。</summary>
    public static bool TryParseIpv4(string? host, out string ipv4)
    {
        // Assigned first so every false return leaves an empty string.
        ipv4 = string.Empty;
        if (string.IsNullOrWhiteSpace(host))
            return false;
        if (!IPAddress.TryParse(host.Trim(), out var ip)
            || ip.AddressFamily != AddressFamily.InterNetwork
            || IPAddress.IsLoopback(ip))
            return false;
        // The normalized text is what ConnectAsync later parses again and stores in
        // RemoteEndpoint.
        ipv4 = ip.ToString();
        return true;
    }

    public async Task<bool> ConnectAsync(
        string host,
        int port = DefaultPort,
        int timeoutMs = 5000,
        CancellationToken cancellationToken = default)
    {
        // A disposed client throws here, while a bad host only returns false.
        ObjectDisposedException.ThrowIf(_disposed, this);
        if (!TryParseIpv4(host, out var ipv4))
        {
            WifiDebugLogger.Log($"TcpConnect SKIP not-ipv4 {host?.Trim() ?? "-"}:{port}");
            return false;
        }

        // Any earlier link is dropped before connecting, so a failed attempt leaves the client
        // disconnected.
        Disconnect();
        WifiDebugLogger.Log($"TcpConnect START {ipv4}:{port} timeout={timeoutMs}ms");
        var t0 = Environment.TickCount64;
        var tcp = new TcpClient();
        try
        {
            var connectTask = tcp.ConnectAsync(IPAddress.Parse(ipv4), port);
            // The timeout comes from racing a delay; the cancellation token is not passed to the
            // connect itself.
            var completed = await Task.WhenAny(connectTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (completed != connectTask)
            {
                try { tcp.Dispose(); } catch { }
                // Disposing the client aborts the pending connect, and its later fault is logged
                // rather than left unobserved.
                ObserveAbandoned(connectTask, "TcpConnect timeout abort");
                WifiDebugLogger.Log($"TcpConnect TIMEOUT {ipv4}:{port} ({timeoutMs}ms)");
                return false;
            }

            await connectTask.ConfigureAwait(false);
            // Cancellation is checked only after a connect succeeds; the catch below then disposes
            // the socket and rethrows.
            cancellationToken.ThrowIfCancellationRequested();
        }
        catch (Exception ex)
        {
            WifiDebugLogger.LogException($"TcpConnect FAIL {ipv4}:{port}", ex);
            try { tcp.Dispose(); } catch { }
            // Connect errors propagate to the caller, unlike a timeout, which returns false.
            throw;
        }

        // Disables Nagle batching so each small 64-byte command goes out at once.
        tcp.NoDelay = true;
        _tcp = tcp;
        _stream = tcp.GetStream();
        RemoteEndpoint = $"{ipv4}:{port}";
        // Clears partial touch data that an earlier link may have left in the parser.
        lock (_parserLock)
            _touchParser.Reset();

        _cts = new CancellationTokenSource();
        // Must start after _stream is set, because the loop reads that field once and exits if it
        // is null.
        _readTask = Task.Run(() => ReadLoopAsync(_cts.Token));
        WifiDebugLogger.LogStep("TcpConnect OK", t0, RemoteEndpoint);
        return true;
    }

    public void Disconnect()
    {
        // Wakes a waiting command with null right away instead of letting it run to its timeout.
        CancelPendingResponse(null);
        var read = _readTask;
        _readTask = null;

        // The reads are not given the token, so closing the socket and stream is what ends a
        // pending ReadAsync; the token is only checked between reads.
        try { _tcp?.Client?.Shutdown(SocketShutdown.Both); } catch { }
        try { _stream?.Close(); } catch { }
        try { _tcp?.Close(); } catch { }
        try { _cts?.Cancel(); } catch { }

        _cts?.Dispose();
        _cts = null;
        _stream = null;
        _tcp?.Dispose();
        _tcp = null;
        RemoteEndpoint = null;
        LastCommandRttMs = 0;

        lock (_parserLock)
            _touchParser.Reset();

        // The read loop is not awaited; its finally block still raises Disconnected, even after an
        // explicit Disconnect, and any fault is logged later.
        if (read != null)
            ObserveAbandoned(read, "ReadLoop disconnect");
    }

    /// <summary>
    /// Makes sure a task's exceptions are observed and logged, whether it has already finished or
    /// finishes later; the continuation runs inline on the completing thread.
    /// </summary>
    private static void ObserveAbandoned(Task task, string tag)
    {
        if (task.IsCompleted)
        {
            ObserveCompleted(task, tag);
            return;
        }

        task.ContinueWith(
            static (t, state) => ObserveCompleted(t, (string)state!),
            tag,
            CancellationToken.None,
            TaskContinuationOptions.ExecuteSynchronously,
            TaskScheduler.Default);
    }

    private static void ObserveCompleted(Task task, string tag)
    {
        // Successful and canceled tasks log nothing.
        if (!task.IsFaulted || task.Exception == null)
            return;

        foreach (var ex in task.Exception.Flatten().InnerExceptions)
        {
            // Closes that the debug logger classes as expected go only to the debug log; every
            // other exception also goes to the crash log.
            if (WifiDebugLogger.IsExpectedTransportClose(ex))
                WifiDebugLogger.LogTransportClose(tag, ex);
            else
            {
                WifiDebugLogger.LogException(tag, ex);
                CrashLogger.LogException("WifiFdTouchClient." + tag, ex);
            }
        }
    }

    /// <summary>发送 PC 命令并等待同连接 CMD 回包；超时返回 null。</summary>
    public byte[]? SendCommand(byte[] command, int timeoutMs = 3000)
    {
        // Cheap checks that return before blocking on the gate.
        if (_disposed || command == null || !IsConnected)
            return null;
        // With no token, this fails only if the semaphore is disposed, so a caller blocks until
        // the previous command ends.
        if (!TryEnterSendGate(CancellationToken.None))
            return null;
        try
        {
            // Checked again because the wait for the gate may have spanned a disconnect or
            // Dispose.
            if (_disposed || !IsConnected)
                return null;
            // Blocks the calling thread; the core awaits with ConfigureAwait(false), so its
            // continuations do not need the caller's context to finish.
            return SendCommandCoreAsync(command, timeoutMs, CancellationToken.None).GetAwaiter().GetResult();
        }
        finally
        {
            // Released in finally so a throwing command never keeps the gate.
            ReleaseSendGate();
        }
    }

    public async Task<byte[]?> SendCommandAsync(
        byte[] command,
        int timeoutMs = 3000,
        CancellationToken cancellationToken = default)
    {
        if (_disposed || command == null || !IsConnected)
            return null;

        // Cancellation while waiting for the gate gives null rather than an exception.
        if (!await TryEnterSendGateAsync(cancellationToken).ConfigureAwait(false))
            return null;
        try
        {
            if (_disposed || !IsConnected)
                return null;
            return await SendCommandCoreAsync(command, timeoutMs, cancellationToken).ConfigureAwait(false);
        }
        finally
        {
            ReleaseSendGate();
        }
    }

    /// <summary>
    /// Only one command is in flight at a time, because there is a single response waiter.
    /// </summary>
    private bool TryEnterSendGate(CancellationToken cancellationToken)
    {
        try
        {
            // Cancellation and disposal both surface as exceptions here and are mapped to false.
            _sendGate.Wait(cancellationToken);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private async Task<bool> TryEnterSendGateAsync(CancellationToken cancellationToken)
    {
        try
        {
            await _sendGate.WaitAsync(cancellationToken).ConfigureAwait(false);
            return true;
        }
        catch (OperationCanceledException)
        {
            return false;
        }
        catch (ObjectDisposedException)
        {
            return false;
        }
    }

    private void ReleaseSendGate()
    {
        try { _sendGate.Release(); }
        catch (ObjectDisposedException) { }
    }

    public string? QueryDeviceDesc(int timeoutMs = 3000)
    {
        // The same query array is passed to the parser, so the response can be checked against the
        // request.
        var query = HidFdCommandProtocol.BuildQueryDeviceDesc();
        var response = SendCommand(query, timeoutMs);
        if (response == null)
            return null;
        return HidFdCommandProtocol.TryParseDeviceDescResponse(query, response);
    }

    public bool HardwareVerify(string deviceDesc, int timeoutMs = 3000)
    {
        if (string.IsNullOrEmpty(deviceDesc))
            return false;

        byte[] request;
        try
        {
            // Any build exception returns false without sending anything.
            request = HidFdCommandProtocol.BuildHardwareVerifyCommand(deviceDesc);
        }
        catch
        {
            return false;
        }

        var response = SendCommand(request, timeoutMs);
        if (response == null)
            return false;
        return HidFdCommandProtocol.TryValidateHardwareVerifyResponse(deviceDesc, request, response);
    }

    public WbCollaborativeInfo? QueryCollaborativeInfo(
        out ushort firmwareChecksum,
        out int boardPhysicalWidthMm,
        out int boardPhysicalHeightMm,
        out ushort espFirmwareChecksum,
        int timeoutMs = 3000)
    {
        // Zeroed first so the outputs are defined when no response arrives.
        firmwareChecksum = 0;
        boardPhysicalWidthMm = 0;
        boardPhysicalHeightMm = 0;
        espFirmwareChecksum = 0;
        var query = HidFdCommandProtocol.BuildQueryCollaborativeInfo();
        var response = SendCommand(query, timeoutMs);
        if (response == null)
            return null;
        return HidFdCommandProtocol.TryParseCollaborativeResponse(
            query,
            response,
            out firmwareChecksum,
            out boardPhysicalWidthMm,
            out boardPhysicalHeightMm,
            out espFirmwareChecksum);
    }

    public bool SetBoardPosition(BoardPosition position, int timeoutMs = 3000)
    {
        var command = HidFdCommandProtocol.BuildSetBoardPosition(position);
        var response = SendCommand(command, timeoutMs);
        // True only when a response arrives and the protocol accepts it as an acknowledgement of
        // this exact command.
        return response != null && HidFdCommandProtocol.IsCommandAck(command, response);
    }

    /// <summary>
    /// A9 0A 链路探测：发送 ping 并解析回包中的状态码与 RSSI。
    /// </summary>
    /// <returns>ok=true 表示往返成功且状态码为 0；rssi 为回包中的原始 RSSI（失败时为 null）；
    ///   rttMs 为本次往返耗时；aliasKnown/alias 为从回包读取的别名。</returns>
    public (bool ok, int? rssi, int rttMs, bool aliasKnown, string alias) ProbeLinkPing(int timeoutMs = 1500)
    {
        var ping = HidFdCommandProtocol.BuildBleLinkPing();
        var resp = SendCommand(ping, timeoutMs);
        // Read right after the send; the core sets it to 0 on every failure path.
        var rtt = LastCommandRttMs;
        if (resp == null)
        {
            WifiDebugLogger.Log($"A9 0A ping FAIL timeout/no-resp rtt={rtt}ms");
            return (false, null, rtt, false, string.Empty);
        }

        bool aliasKnown = false;
        string alias = string.Empty;
        // The outputs are reset to defaults on failure, because their values after a false return
        // are not relied on.
        if (!HidFdCommandProtocol.TryReadAliasFromC3Query(resp, out aliasKnown, out alias))
        {
            aliasKnown = false;
            alias = string.Empty;
        }

        // Success needs both a parsed response and status code 0; a known alias is still returned
        // on the failure paths.
        if (!HidFdCommandProtocol.TryParseBleLinkPingResponse(ping, resp, out var rssiRaw, out var errCode))
        {
            WifiDebugLogger.Log($"A9 0A ping FAIL bad-parse rtt={rtt}ms");
            return (false, null, rtt, aliasKnown, alias);
        }
        if (errCode != 0)
        {
            WifiDebugLogger.Log($"A9 0A ping FAIL status={errCode} rssiRaw={rssiRaw} rtt={rtt}ms");
            return (false, null, rtt, aliasKnown, alias);
        }

        return (true, rssiRaw, rtt, aliasKnown, alias);
    }

    private async Task<byte[]?> SendCommandCoreAsync(
        byte[] command,
        int timeoutMs,
        CancellationToken cancellationToken)
    {
        // Uses a local copy, so a concurrent Disconnect that nulls the field does not affect this
        // write.
        var stream = _stream;
        if (stream == null || !IsConnected)
            return null;

        var cmdT0 = Stopwatch.GetTimestamp();
        // Continuations run asynchronously, so TrySetResult from the read loop or Disconnect does
        // not run the caller's code inline and stall that thread.
        var tcs = new TaskCompletionSource<byte[]?>(TaskCreationOptions.RunContinuationsAsynchronously);
        var payload = PadCommand(command);
        // The waiter is registered before writing, so a fast reply always finds it; for a command
        // {0xA9, 0x0A} the expected opcode is 0x0A.
        lock (_responseLock)
        {
            _responseWaiter = tcs;
            _pendingOpcode = payload.Length > 1 ? payload[1] : null;
        }

        try
        {
            var writeTask = stream.WriteAsync(payload.AsMemory(0, payload.Length)).AsTask();
            // The same budget is used for the write and again for the response, so with 3000 ms a
            // call can wait about 6000 ms.
            var completed = await Task.WhenAny(writeTask, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (completed != writeTask)
            {
                CancelPendingResponse(null);
                LastCommandRttMs = 0;
                WifiDebugLogger.Log($"SendCommand WRITE TIMEOUT op=0x{(payload.Length > 1 ? payload[1] : 0):X2}");
                // The write is left running, and its eventual fault is logged.
                ObserveAbandoned(writeTask, "SendCommand write abort");
                return null;
            }
            await writeTask.ConfigureAwait(false);
            await stream.FlushAsync().ConfigureAwait(false);

            var responseTask = tcs.Task;
            var timeoutTask = Task.Delay(timeoutMs);
            // The token does not shorten this wait; cancellation is noticed only after a reply or
            // a timeout.
            if (await Task.WhenAny(responseTask, timeoutTask).ConfigureAwait(false) != responseTask)
            {
                CancelPendingResponse(null);
                LastCommandRttMs = 0;
                WifiDebugLogger.Log($"SendCommand TIMEOUT op=0x{(payload.Length > 1 ? payload[1] : 0):X2}");
                return null;
            }

            // A reply that arrives after cancellation is discarded and counts as no response.
            if (cancellationToken.IsCancellationRequested)
            {
                CancelPendingResponse(null);
                LastCommandRttMs = 0;
                return null;
            }

            // Null here means Disconnect or the end of the read loop completed the waiter.
            var response = await responseTask.ConfigureAwait(false);
            if (response != null)
            {
                // Elapsed milliseconds are truncated, so 12.7 ms is stored as 12; a value above
                // int.MaxValue throws, and the general catch turns that into null.
                var rtt = checked((int)Stopwatch.GetElapsedTime(cmdT0).TotalMilliseconds);
                LastCommandRttMs = rtt;
            }
            else
            {
                LastCommandRttMs = 0;
                WifiDebugLogger.Log($"SendCommand RX null op=0x{(payload.Length > 1 ? payload[1] : 0):X2}");
            }

            return response;
        }
        catch (OperationCanceledException)
        {
            CancelPendingResponse(null);
            LastCommandRttMs = 0;
            return null;
        }
        catch (Exception ex)
        {
            // Clears the waiter so a late frame cannot complete a command that has already
            // finished.
            CancelPendingResponse(null);
            LastCommandRttMs = 0;
            if (WifiDebugLogger.IsExpectedTransportClose(ex))
                WifiDebugLogger.LogTransportClose("SendCommand", ex);
            else
            {
                WifiDebugLogger.LogException("SendCommand", ex);
                CrashLogger.LogException("WifiFdTouchClient.SendCommand", ex);
            }
            return null;
        }
    }

    private async Task ReadLoopAsync(CancellationToken ct)
    {
        // The stream is captured once; a reconnect starts a new loop with its own stream.
        var stream = _stream;
        if (stream == null) return;

        // FD touch/command packets are fixed 64-byte frames.
        var packet = new byte[64];
        var endReason = "eof";
        try
        {
            while (!ct.IsCancellationRequested)
            {
                // 严格读满 64 字节作为一帧。
                var offset = 0;
                // TCP can split frames, so reads of 40 and then 24 bytes take offset to 40 and
                // then to 64 before the frame is handled.
                while (offset < packet.Length)
                {
                    var read = await stream.ReadAsync(packet.AsMemory(offset, packet.Length - offset)).ConfigureAwait(false);
                    // A zero-length read means the peer closed the connection.
                    if (read <= 0)
                    {
                        endReason = "peer-eof";
                        return;
                    }
                    if (ct.IsCancellationRequested)
                    {
                        endReason = "cancel";
                        return;
                    }
                    offset += read;
                }

                HandlePacket(packet);
            }
            // Reached only when cancellation is seen between frames.
            endReason = "cancel";
        }
        catch (Exception ex) when (WifiDebugLogger.IsExpectedTransportClose(ex))
        {
            WifiDebugLogger.LogTransportClose("ReadLoop", ex);
            endReason = "transport-close";
        }
        catch (Exception ex)
        {
            endReason = "error";
            WifiDebugLogger.LogException("ReadLoop", ex);
            CrashLogger.LogException("WifiFdTouchClient.ReadLoop", ex);
        }
        finally
        {
            // Runs on every exit path: it fails any waiting command and raises Disconnected, and a
            // handler's exception goes to the crash log instead of leaving the task.
            CancelPendingResponse(null);
            WifiDebugLogger.Log("ReadLoop end (" + endReason + ") → Disconnected");
            try { Disconnected?.Invoke(); }
            catch (Exception ex) { CrashLogger.LogException("WifiFdTouchClient.Disconnected", ex); }
        }
    }

    private void HandlePacket(byte[] packet)
    {
        // The order matters: shortcut frames first, then touch frames, and anything else is
        // treated as a command response.
        if (HidFdCommandProtocol.IsShortcutPacket(packet))
        {
            if (HidFdCommandProtocol.TryParseShortcutPressPacket(packet, out var shortcutKey))
                ShortcutKeyReceived?.Invoke(shortcutKey);
            return;
        }

        if (HidFdTouchFrameParser.IsTouchPacket(packet))
        {
            HidTouchFrame? frame;
            lock (_parserLock)
                frame = _touchParser.TryAccumulate(packet);
            if (frame.HasValue)
                TouchFrameReceived?.Invoke(frame.Value);
            return;
        }

        // Copied because the next read overwrites the shared buffer.
        var response = (byte[])packet.Clone();
        TaskCompletionSource<byte[]?>? waiter = null;
        lock (_responseLock)
        {
            if (_responseWaiter == null)
                return;
            // With 0x0A pending, a frame whose byte 1 is 0x0A or 0xFE completes the command, while
            // 0x05 is dropped and the waiter keeps waiting.
            if (_pendingOpcode.HasValue && packet.Length > 1 && packet[1] != _pendingOpcode.Value && packet[1] != 0xFE)
                return;
            // Cleared under the lock so only one frame can complete a given waiter.
            waiter = _responseWaiter;
            _responseWaiter = null;
            _pendingOpcode = null;
        }

        // Completed outside the lock.
        waiter?.TrySetResult(response);
    }

    private void CancelPendingResponse(byte[]? result)
    {
        TaskCompletionSource<byte[]?>? waiter;
        lock (_responseLock)
        {
            waiter = _responseWaiter;
            _responseWaiter = null;
            _pendingOpcode = null;
        }

        // TrySetResult does nothing if the waiter was already completed.
        waiter?.TrySetResult(result);
    }

    /// <summary>
    /// An array of exactly 64 bytes is returned as is, even with a zero first byte. Shorter arrays
    /// are zero-padded and longer ones cut to 64, and a zero first byte becomes 0xFD, so {0x00,
    /// 0x0A} is sent as FD 0A 00 and so on, while {0xA9, 0x0A} keeps A9.
    /// </summary>
    private static byte[] PadCommand(byte[] command)
    {
        if (command.Length == 64)
            return command;

        var padded = new byte[64];
        Buffer.BlockCopy(command, 0, padded, 0, Math.Min(command.Length, padded.Length));
        if (padded[0] == 0)
            padded[0] = 0xFD;
        return padded;
    }

    public void Dispose()
    {
        // A repeated call returns at once.
        if (_disposed) return;
        // Set the flag first so calls that arrive during teardown return early. The gate is not
        // disposed: a command that holds it returns once Disconnect ends its wait, and its release
        // lets a pending gate wait through to the flag check, which returns null.
        _disposed = true;
        Disconnect();
    }
}
