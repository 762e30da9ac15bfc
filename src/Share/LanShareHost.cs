/*
 * Serves one PDF byte array over plain HTTP to devices on the same LAN. Start gets the primary LAN
 * IPv4 from LanNetworkUtil, asks LanFirewallAccess for inbound permission, and binds a TcpListener
 * on the first free port from 17890 upward. It then runs an accept loop on a background task. Each
 * connection is handled on its own task with a snapshot of the PDF, token and file name; it reads
 * one request and answers 200 only for the secret token path. Stop cancels the loop, wakes the
 * pending accept and clears shared state, and Start calls it first, so only one share is live at a
 * time.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace CalmeFen.Share;

/// <summary>
/// 同一 LAN 上の端末に、修正後 PDF を <c>http://IP:ポート/s/{token}.pdf</c>（GET / HEAD）で渡す最小組み込み HTTP サーバー。
/// クラウドや校内サーバーは不要。開始時に Windows Defender ファイアウォールの受信許可を試みる（<see cref="LanFirewallAccess"/>）。
/// </summary>
internal sealed class LanShareHost : IDisposable
{
    /// <summary>
    /// Ports 17890 through 17909 are tried in turn.
    /// </summary>
    private const int PreferredPort = 17890;
    private const int MaxPortAttempts = 20;
    /// <summary>1 接続あたりの送受信の上限時間。</summary>
    private static readonly TimeSpan ClientIoTimeout = TimeSpan.FromSeconds(30);

    /// <summary>
    /// Start sets the listener, token source and accept task together, and Stop clears them
    /// together; IsRunning depends only on the listener.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    private int _listenPort;

    /// <summary>
    /// The accept loop reads these on another thread and copies them per connection, so a
    /// concurrent Stop cannot change a request half-way.
    /// </summary>
    private byte[]? _pdfBytes;
    private string? _token;
    /// <summary>HTTP 応答の Content-Disposition に使う保存ファイル名（sanitized）。</summary>
    private string? _downloadFileName;
    private string? _downloadUrl;

    internal string? DownloadUrl => _downloadUrl;
    internal bool IsRunning => _listener != null;

    /// <summary>開始し、クライアントが取るダウンロード URL を返す。LAN が無い場合は <see cref="NoLanNetworkException"/>。</summary>
    /// <param name="downloadFileName">保存ファイル名。未指定や空の場合は board.pdf。拡張子は常に .pdf へ正規化。</param>
    internal string Start(byte[] pdfBytes, string? downloadFileName = null)
    {
        if (pdfBytes == null || pdfBytes.Length == 0)
            throw new ArgumentException(Localizer.GetString("message.export_no_content"), nameof(pdfBytes));

        // Stopping first releases any previous port and discards the old token, so an earlier URL
        // stops working.
        Stop();

        var ipStr = LanNetworkUtil.GetPrimaryLanIpv4();
        if (string.IsNullOrEmpty(ipStr))
            throw new NoLanNetworkException();
        // The parse check guards the string from GetPrimaryLanIpv4 before it is embedded in the
        // URL.
        if (!System.Net.IPAddress.TryParse(ipStr, out var primaryLan) || primaryLan == null)
            throw new NoLanNetworkException();

        // ポートを開く前にファイアウォールの受信許可を試行。
        LanFirewallAccess.EnsureInboundAllowed();

        _pdfBytes = pdfBytes;
        _downloadFileName = SanitizeDownloadFileName(downloadFileName);

        // The "N" format gives 32 hex digits without dashes; the first 16 form the secret path
        // segment, e.g. /s/3f2a9c0b1d4e5f60.pdf.
        _token = Guid.NewGuid().ToString("N")[..16];
        var pathInUrl = "/s/" + _token + ".pdf";

        var bindErr = (Exception?)null;
        for (var attempt = 0; attempt < MaxPortAttempts; attempt++)
        {
            var port = PreferredPort + attempt;
            // Binds all IPv4 interfaces, while the URL advertises only the primary address.
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                _listener = listener;
                // Reads the bound port back from the endpoint rather than reusing the loop
                // variable.
                _listenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                _downloadUrl = "http://" + ipStr + ":" + _listenPort + pathInUrl;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // Listener and token are passed as locals so the loop keeps using them even after
                // Stop nulls the fields.
                _acceptLoopTask = Task.Run(() => AcceptLoopAsync(listener, ct));
                return _downloadUrl;
            }
            catch (Exception ex)
            {
                bindErr = ex;
                try
                {
                    listener.Stop();
                }
                catch
                {
                    // リトライ前の Stop は best-effort
                }
            }
        }

        // Every port failed, so state is cleared, DownloadUrl stays null, and the last bind error
        // becomes the inner exception.
        _pdfBytes = null;
        _token = null;
        _downloadFileName = null;
        _downloadUrl = null;
        throw new InvalidOperationException(Localizer.GetString("message.share_lan_fail"), bindErr);
    }

    internal void Stop()
    {
        // Fields are copied and cleared first so IsRunning turns false at once and a second Stop
        // finds nothing to release.
        var cts = _cts;
        var acceptTask = _acceptLoopTask;
        var l = _listener;
        var p = _listenPort;
        _cts = null;
        _acceptLoopTask = null;
        _listener = null;
        _listenPort = 0;
        try { cts?.Cancel(); }
        catch
        {
            // すでに Dispose 済み
        }
        // AcceptTcpClientAsync takes no token, so cancelling alone does not wake it; a loopback
        // connection completes the accept, and the loop then sees the cancellation.
        TryUnblockAccept(p);
        if (acceptTask != null)
        {
            try
            {
                // Waits at most half a second; if the loop has not finished, stopping the listener
                // below ends the pending accept with an exception the loop treats as exit.
                acceptTask.Wait(TimeSpan.FromMilliseconds(500));
            }
            catch
            {
                // Accept ループの終了待ち失敗は、Listener 停止側で解消するため握り飛ばす
            }
        }

        if (l != null)
        {
            try
            {
                l.Stop();
            }
            catch
            {
                // Listener の 2 重停止等は best-effort
            }
        }
        try { cts?.Dispose(); }
        catch
        {
            // 多重 Dispose
        }
        // Handlers already running keep their own snapshots and finish their response.
        _pdfBytes = null;
        _token = null;
        _downloadFileName = null;
        _downloadUrl = null;
    }

    /// <summary>ブロック中の Accept を抜けるため、ループバックへ 1 回接続する。</summary>
    private static void TryUnblockAccept(int port)
    {
        // Zero means no listener was running.
        if (port <= 0)
            return;
        try
        {
            using var poke = new TcpClient();
            poke.Connect(IPAddress.Loopback, port);
        }
        catch
        {
            // 既に Listener 停止済み等
        }
    }

    public void Dispose() => Stop();

    /// <summary>保存ファイル名を <c>Content-Disposition</c> 用に安全化する。</summary>
    private static string SanitizeDownloadFileName(string? name)
    {
        // Example: "  C:\docs\report " is trimmed, reduced to "report" by Path.GetFileName, and
        // becomes "report.pdf"; a name already ending in ".PDF" is kept as is.
        var baseName = string.IsNullOrWhiteSpace(name)
            ? "board.pdf"
            : Path.GetFileName(name.Trim());
        if (string.IsNullOrEmpty(baseName))
            baseName = "board.pdf";

        var sb = new StringBuilder(baseName.Length);
        foreach (var ch in baseName)
        {
            // Quotes, CR, LF and NUL would break the quoted Content-Disposition header line, and
            // slashes could bring back a path.
            if (ch is '\0' or '\n' or '\r' or '"' or '/' or '\\')
                continue;
            sb.Append(ch);
        }

        var s = sb.ToString();
        if (s.Length == 0)
            s = "board.pdf";

        if (!s.EndsWith(".pdf", StringComparison.OrdinalIgnoreCase))
            s += ".pdf";

        return s;
    }

    private async Task AcceptLoopAsync(TcpListener listener, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            try
            {
                client = await listener.AcceptTcpClientAsync().ConfigureAwait(false);
            }
            catch (ObjectDisposedException)
            {
                // These three exception types come from a stopped listener, so they end the loop;
                // any other error is logged and accepting continues.
                break;
            }
            catch (SocketException)
            {
                break;
            }
            catch (InvalidOperationException)
            {
                break;
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("LanShareHost: Accept", ex);
                continue;
            }

            // After Stop cancels, the accepted socket is usually the loopback poke, so it is
            // closed without a reply.
            if (ct.IsCancellationRequested)
            {
                try
                {
                    client.Dispose();
                }
                catch
                {
                    // Stop 済み
                }

                break;
            }

            var pdfSnap = _pdfBytes;
            var tok = _token;
            var fileNameSnap = _downloadFileName;
            // Not awaited, so a slow client cannot hold up the next accept; each handler catches
            // its own exceptions.
            _ = Task.Run(() => HandleClientAsync(client, pdfSnap, tok, fileNameSnap));
        }
    }

    private static async Task HandleClientAsync(
        TcpClient client,
        byte[]? pdfBytes,
        string? token,
        string? downloadFileName)
    {
        // One 30-second budget covers reading the request and writing the whole reply, after which
        // pending I/O is cancelled.
        using var hardCts = new CancellationTokenSource(ClientIoTimeout);
        var ct = hardCts.Token;
        try
        {
            using (client)
            {
                using var stream = client.GetStream();
                var requestLine = await ReadHttpRequestLineAsync(stream, ct).ConfigureAwait(false);
                // Headers are read and discarded before replying, so the client has finished
                // sending when the response goes out.
                await DrainHeadersAsync(stream, ct).ConfigureAwait(false);

                if (string.IsNullOrEmpty(requestLine))
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bad Request"), ct).ConfigureAwait(false);
                    return;
                }

                // Example: "GET /s/abc.pdf?x=1 HTTP/1.1" splits into method "GET" and target
                // "/s/abc.pdf?x=1".
                var requestParts = requestLine.Split(' ');
                if (requestParts.Length < 2)
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Bad Request"), ct).ConfigureAwait(false);
                    return;
                }

                var method = requestParts[0];
                var rawTarget = requestParts[1];

                var path = ExtractRequestPath(rawTarget);

                var expected = "/s/" + token + ".pdf";
                // The comparison ignores case, so an upper-case hex token also matches.
                var isPdfPath = string.Equals(path, expected, StringComparison.OrdinalIgnoreCase);
                var isGet = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
                var isHead = string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase);

                // Path is checked before method: POST to a wrong path gives 404, POST to the right
                // path gives 405, and a share stopped before accept, with null snapshots, gives
                // 404.
                if (pdfBytes == null || string.IsNullOrEmpty(token) || !isPdfPath)
                {
                    await WriteSimpleResponseAsync(stream, 404, "Not Found", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Not Found"), ct).ConfigureAwait(false);
                    return;
                }

                if (!isGet && !isHead)
                {
                    await WriteSimpleResponseAsync(stream, 405, "Method Not Allowed", "text/plain; charset=utf-8", Encoding.UTF8.GetBytes("Method Not Allowed"), ct).ConfigureAwait(false);
                    return;
                }

                // HEAD gets the same headers, including the full Content-Length, with no body.
                await WritePdfResponseAsync(stream, pdfBytes, isGet, downloadFileName ?? "board.pdf", ct).ConfigureAwait(false);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            // 送受信タイムアウト | Stop
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("LanShareHost: HandleClient", ex);
        }
    }

    private static string ExtractRequestPath(string rawTarget)
    {
        var t = rawTarget;
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(t, UriKind.Absolute, out var abs))
                t = abs.AbsolutePath;
        }

        // The query string is ignored and no percent-decoding is done, so the token must appear
        // literally.
        var q = t.IndexOf('?');
        if (q >= 0)
            t = t.Substring(0, q);
        if (t.Length == 0)
            t = "/";

        return t;
    }

    /// <summary>1 行を読む（CR は無視し LF で終端、最大 2048 文字）。空行・EOF は <c>null</c>。</summary>
    private static async Task<string?> ReadHttpRequestLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var sb = new StringBuilder(128);
        var buf = new byte[1];
        // Bytes are cast straight to char one at a time; a line over 2048 characters is cut there,
        // and the rest is read as the next line.
        while (sb.Length < 2048)
        {
            var n = await stream.ReadAsync(buf.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (n <= 0)
                break;
            var ch = (char)buf[0];
            if (ch == '\n')
                break;
            if (ch == '\r')
                continue;
            sb.Append(ch);
        }

        // Blank lines and EOF both map to null, so callers cannot tell them apart.
        return sb.Length == 0 ? null : sb.ToString();
    }

    private static async Task DrainHeadersAsync(NetworkStream stream, CancellationToken ct)
    {
        while (true)
        {
            var line = await ReadHttpRequestLineAsync(stream, ct).ConfigureAwait(false);
            // Stops at the blank line that ends the headers or at EOF, both reported as null.
            if (line == null)
                break;
            if (line.Length == 0)
                break;
        }
    }

    private static async Task WriteSimpleResponseAsync(
        NetworkStream stream,
        int status,
        string reason,
        string contentType,
        byte[] body,
        CancellationToken ct)
    {
        // HTTP/1.0 with Connection: close means one request per connection; the using in
        // HandleClientAsync closes the socket after this returns.
        var head = Encoding.ASCII.GetBytes(
            "HTTP/1.0 " + status + " " + reason + "\r\n" +
            "Content-Type: " + contentType + "\r\n" +
            "Content-Length: " + body.Length + "\r\n" +
            "Connection: close\r\n" +
            "\r\n");
        await stream.WriteAsync(head, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    private static async Task WritePdfResponseAsync(
        NetworkStream stream,
        byte[] pdf,
        bool writeBody,
        string downloadFileName,
        CancellationToken ct)
    {
        // SanitizeDownloadFileName has removed quotes and line breaks from the file name, so it
        // can sit inside the quoted filename value.
        var head = Encoding.ASCII.GetBytes(
            "HTTP/1.0 200 OK\r\n" +
            "Content-Type: application/pdf\r\n" +
            "Content-Disposition: attachment; filename=\"" + downloadFileName + "\"\r\n" +
            "Content-Length: " + pdf.Length + "\r\n" +
            "Connection: close\r\n" +
            "\r\n");
        await stream.WriteAsync(head, ct).ConfigureAwait(false);
        if (writeBody)
            await stream.WriteAsync(pdf, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
