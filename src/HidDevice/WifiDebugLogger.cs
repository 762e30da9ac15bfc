/*
 * Formats diagnostic messages about signalling, invitation, P2P and HID steps, and classifies
 * exceptions that end a transport connection. Every public method first checks the static Enabled
 * flag and returns at once when it is false. ResetSession, LogStep, LogException and
 * LogTransportClose each build a one-line string and hand it to Log. The transport helpers walk an
 * exception's InnerException chain and flattened AggregateException contents to find a
 * SocketException code, which DescribeTransportClose turns into a short label and
 * IsExpectedTransportClose uses to separate normal tear-down from other failures.
 */
using System;
using System.IO;

namespace CalmeFen.HidDevice;

/// <summary>
/// 诊断用：记录信令 / 邀请 / P2P / HID 的关键环节。
///
/// 开关：<see cref="Enabled"/>。关闭时所有写日志的方法都会立即返回，只剩一个静态 bool 检查的开销。
/// </summary>
internal static class WifiDebugLogger
{
    /// <summary>总开关，默认关闭。</summary>
    public static bool Enabled;

    /// <summary>
    /// Builds a banner line marking a session boundary, e.g. reason "reconnect" gives "========
    /// session: reconnect ========".
    /// </summary>
    public static void ResetSession(string reason)
    {
        if (!Enabled) return;
        Log($"======== session: {reason} ========");
    }

    public static void Log(string message)
    {
        if (!Enabled) return;
        // 本地诊断文件已停用（不再维护目录 / 文件流）；Enabled 仅作默认开关保留。
    }

    /// <summary>
    /// startedTick must be an Environment.TickCount64 value taken when the step began, so the
    /// difference is in milliseconds: started at 10000 and now 10250 with step "connect" gives
    /// "connect (250ms)", or "connect (250ms) ok" when detail is "ok".
    /// </summary>
    public static void LogStep(string step, long startedTick, string? detail = null)
    {
        if (!Enabled) return;
        var elapsed = Environment.TickCount64 - startedTick;
        Log(detail is not null
            ? $"{step} ({elapsed}ms) {detail}"
            : $"{step} ({elapsed}ms)");
    }

    public static void LogException(string context, Exception ex)
    {
        if (!Enabled) return;
        // Only the exception's short type name and message go into the line, without stack trace
        // or inner exceptions.
        Log($"{context}: {ex.GetType().Name}: {ex.Message}");
    }

    /// <summary>
    /// Records that a transport-level operation (write/read/receive) failed because the connection
    /// went away. Unlike <see cref="LogException"/>, this identifies the close reason — e.g. a peer
    /// reset, a local abort or a timeout — and the socket error code when one is found.
    /// </summary>
    public static void LogTransportClose(string where, Exception? ex)
    {
        if (!Enabled) return;
        // A null exception means the link closed without an error object, so only "transport
        // closed" is built.
        if (ex is null)
        {
            Log($"{where}: transport closed");
            return;
        }

        var reason = DescribeTransportClose(ex);
        var socketError = FindSocketError(ex);
        // With a socket code the code is shown, e.g. a ConnectionReset anywhere in the chain gives
        // "send: peer-reset (ConnectionReset)"; without one the type name is shown instead, e.g.
        // "send: closed (IOException)".
        Log(socketError is null
            ? $"{where}: {reason} ({ex.GetType().Name})"
            : $"{where}: {reason} ({socketError})");
    }

    /// <summary>
    /// True when an exception is just the normal tear-down of a link that was already closing — i.e.
    /// the transport's pending read faulted as we shut it — rather than a genuine defect.
    /// </summary>
    public static bool IsExpectedTransportClose(Exception? ex)
    {
        if (ex is null) return false;

        // An aggregate counts as expected when any of its flattened inner exceptions does; each
        // inner is checked by this same method, so its own chain is walked too.
        if (ex is AggregateException aggregate)
        {
            foreach (var inner in aggregate.Flatten().InnerExceptions)
                if (IsExpectedTransportClose(inner)) return true;
            return false;
        }

        // Walks from the outermost exception inward and stops at the first match, so disposal,
        // cancellation or a timeout at any depth makes the whole exception expected.
        for (var current = ex; current is not null; current = current.InnerException)
        {
            if (current is ObjectDisposedException or OperationCanceledException or TimeoutException)
                return true;
            if (current is System.Net.Sockets.SocketException sock && IsExpectedSocketError(sock.SocketErrorCode))
                return true;
            if (current is IOException io)
            {
                if (io.InnerException is System.Net.Sockets.SocketException innerSock
                    && IsExpectedSocketError(innerSock.SocketErrorCode))
                    return true;
                // Falls back to the IOException's message text when no expected socket code is
                // attached; English phrases match ignoring case, Chinese phrases match exactly.
                var msg = current.Message;
                if (msg.Contains("transport connection", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("existing connection", StringComparison.OrdinalIgnoreCase)
                    || msg.Contains("已建立的连接", StringComparison.Ordinal)
                    || msg.Contains("没有正确答复", StringComparison.Ordinal)
                    || msg.Contains("已中止 I/O", StringComparison.Ordinal)
                    || msg.Contains("强迫关闭", StringComparison.Ordinal))
                    return true;
            }
        }

        return false;
    }

    /// <summary>
    /// WouldBlock is counted as expected alongside the abort, reset, shutdown, timeout and
    /// unreachable codes.
    /// </summary>
    private static bool IsExpectedSocketError(System.Net.Sockets.SocketError code) =>
        code is System.Net.Sockets.SocketError.OperationAborted
            or System.Net.Sockets.SocketError.Interrupted
            or System.Net.Sockets.SocketError.WouldBlock
            or System.Net.Sockets.SocketError.NetworkDown
            or System.Net.Sockets.SocketError.NetworkUnreachable
            or System.Net.Sockets.SocketError.ConnectionAborted
            or System.Net.Sockets.SocketError.ConnectionReset
            or System.Net.Sockets.SocketError.NotConnected
            or System.Net.Sockets.SocketError.Shutdown
            or System.Net.Sockets.SocketError.TimedOut
            or System.Net.Sockets.SocketError.HostUnreachable;

    /// <summary>
    /// Returns the code of the outermost SocketException in the chain, or null when none is found.
    /// </summary>
    private static System.Net.Sockets.SocketError? FindSocketError(Exception ex)
    {
        for (var current = ex; current is not null; current = current.InnerException)
            if (current is System.Net.Sockets.SocketException sock)
                return sock.SocketErrorCode;
        // Aggregate contents are searched only when ex itself is an AggregateException, and only
        // after its direct chain yields nothing.
        if (ex is AggregateException aggregate)
        {
            foreach (var inner in aggregate.Flatten().InnerExceptions)
            {
                var code = FindSocketError(inner);
                if (code is not null) return code;
            }
        }
        return null;
    }

    private static string DescribeTransportClose(Exception ex)
    {
        var code = FindSocketError(ex);
        // A missing code and any unlisted code both map to "closed"; the three unreachable or down
        // codes share one label.
        return code switch
        {
            System.Net.Sockets.SocketError.ConnectionReset => "peer-reset",
            System.Net.Sockets.SocketError.ConnectionAborted => "local-abort",
            System.Net.Sockets.SocketError.TimedOut => "timeout",
            System.Net.Sockets.SocketError.OperationAborted => "io-aborted",
            System.Net.Sockets.SocketError.Interrupted => "interrupted",
            System.Net.Sockets.SocketError.Shutdown => "shutdown",
            System.Net.Sockets.SocketError.NotConnected => "not-connected",
            System.Net.Sockets.SocketError.NetworkDown or System.Net.Sockets.SocketError.NetworkUnreachable
                or System.Net.Sockets.SocketError.HostUnreachable => "network-unreachable",
            _ => "closed",
        };
    }
}
