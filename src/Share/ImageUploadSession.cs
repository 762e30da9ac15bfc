/*
 * Runs a small HTTP/1.0 host on a TCP listener and hands what phones post to the chrome. Start
 * picks a port and a random 16-hex-digit token and builds UploadUrl, and StartFromUser wraps it
 * for the button and shows the QR code. Each accepted connection goes to HandleClientAsync, which
 * parses the request by hand. It answers GET with the page from BuildUploadHtml, passes POST
 * bodies to Receive, and gives 404 to any other path. Receive reaches the chrome through its
 * dispatcher, because connections are handled off the UI thread. Stop clears the state, cancels
 * the accept loop's token and stops the listener.
 */
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Windows;

namespace CalmeFen.Share;

/// <summary>
/// Phone-to-board transfer: a small HTTP host on the LAN serves an upload page at /u/&lt;token&gt;,
/// shown as a QR code on the board. Pictures posted there land on the current page, text lands
/// as a text box, and any other file is kept in the share folder's Upload folder.
/// </summary>
internal sealed class ImageUploadSession
{
    private const int PreferredPort = 17894;
    /// <summary>
    /// Together with PreferredPort, this sets the range of ports handed to StartOnFreePort: 17894
    /// through 17913.
    /// </summary>
    private const int MaxPortAttempts = 20;
    /// <summary>Largest upload taken; a phone photo fits with room to spare.</summary>
    internal const int MaxUploadBytes = 32 * 1024 * 1024;
    /// <summary>
    /// The whole request and its reply share this one timeout. When it runs out, the pending read
    /// or write is cancelled.
    /// </summary>
    private static readonly TimeSpan ClientIoTimeout = TimeSpan.FromSeconds(60);

    private readonly IImageUploadChrome _chrome;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private string? _token;

    public ImageUploadSession(IImageUploadChrome chrome)
    {
        _chrome = chrome;
    }

    /// <summary>The page the QR code points at while the host runs.</summary>
    public string? UploadUrl { get; private set; }

    public bool IsRunning => _listener != null;

    /// <summary>
    /// The transfer button: starts the host and shows its QR code, or shows the code again when the
    /// host already runs. A missing LAN or a failed start is told in a prompt.
    /// </summary>
    public void StartFromUser()
    {
        // With nowhere to drop content, the button does nothing.
        if (!_chrome.CanAcceptCanvasDrop())
            return;
        // A host that is already running is reused, so its URL and QR code stay the same for
        // phones that have already scanned it.
        if (!IsRunning || UploadUrl == null)
        {
            try
            {
                // Without a LAN address, NoLanNetworkException is thrown and its message is shown
                // as it stands. Any other failure shows the generic start-fail text.
                Start(LanNetworkUtil.GetPrimaryLanIpv4() ?? throw new NoLanNetworkException());
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("ImageUploadSession.StartFromUser", ex);
                _chrome.ShowPrompt(
                    ex is NoLanNetworkException ? ex.Message : Localizer.GetString("message.start_fail"),
                    Localizer.GetString("upload.title"),
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // This call is made only after a fresh start, not when a running host is reused.
            _chrome.ResetPlacementSerial();
        }

        if (!_chrome.IsUploadQrVisible)
            _chrome.ShowUploadQr(ShareQrHelper.ComposeQrWithCenterIcon(ShareQrHelper.GenerateQrPngBytes(UploadUrl!, 10)));
    }

    /// <summary>
    /// Listens on every interface from the preferred port up, with a fresh token; the URL names
    /// <paramref name="lanIpv4"/>.
    /// </summary>
    internal string Start(string lanIpv4)
    {
        // Stop runs first, so a second Start drops the old listener, token and QR code.
        Stop();
        if (!IPAddress.TryParse(lanIpv4, out _))
            throw new NoLanNetworkException();
        LanFirewallAccess.EnsureInboundAllowed();
        var listener = _listener = LanTcpListener.StartOnFreePort(PreferredPort, PreferredPort + MaxPortAttempts - 1);
        // The Guid's N format is 32 hex digits, and the first 16 become the path token. Each start
        // makes a new token, so URLs from earlier starts get 404.
        var token = _token = Guid.NewGuid().ToString("N")[..16];
        _cts = new CancellationTokenSource();
        UploadUrl = "http://" + lanIpv4 + ":" + ((IPEndPoint)listener.LocalEndpoint).Port + "/u/" + token;
        var ct = _cts.Token;
        // The handler keeps this start's token. A connection accepted just before a restart is
        // therefore checked against the token in force when it was accepted.
        _ = Task.Run(() => LanTcpListener.AcceptLoopAsync(listener, client => HandleClientAsync(client, token), ct));
        return UploadUrl;
    }

    /// <summary>Stops the host and takes the QR code down.</summary>
    public void Stop()
    {
        // The fields are cleared before the listener stops, so IsRunning is false from this point
        // on.
        var listener = _listener;
        _listener = null;
        _token = null;
        UploadUrl = null;
        try { _cts?.Cancel(); } catch (ObjectDisposedException) { }
        _cts?.Dispose();
        _cts = null;
        try { listener?.Stop(); } catch (SocketException) { }
        // Stop may run on any thread, but the QR code has to be hidden on the chrome's dispatcher.
        if (_chrome.Dispatcher.CheckAccess())
            _chrome.HideUploadQr();
        else
            _chrome.Dispatcher.BeginInvoke(_chrome.HideUploadQr);
    }

    private async Task HandleClientAsync(TcpClient client, string token)
    {
        using var timeout = new CancellationTokenSource(ClientIoTimeout);
        var ct = timeout.Token;
        try
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var requestLine = await ReadLineAsync(stream, ct).ConfigureAwait(false);
                // With no request line at all, parts is empty and the reply is 400.
                var parts = requestLine?.Split(' ') ?? [];
                // The headers are read before any check, so a POST body starts at the stream's
                // current position.
                var headers = await ReadHeadersAsync(stream, ct).ConfigureAwait(false);
                if (parts.Length < 2)
                {
                    await RespondAsync(stream, 400, "Bad Request", "text/plain; charset=utf-8", [], ct).ConfigureAwait(false);
                    return;
                }

                var path = parts[1];
                // The query string is ignored, and the path must equal /u/ plus the token exactly.
                int q = path.IndexOf('?');
                if (q >= 0)
                    path = path[..q];
                if (!string.Equals(path, "/u/" + token, StringComparison.Ordinal))
                {
                    await RespondAsync(stream, 404, "Not Found", "text/plain; charset=utf-8", [], ct).ConfigureAwait(false);
                    return;
                }

                if (parts[0] == "GET")
                {
                    await RespondAsync(stream, 200, "OK", "text/html; charset=utf-8", Encoding.UTF8.GetBytes(BuildUploadHtml()), ct).ConfigureAwait(false);
                    return;
                }

                if (parts[0] != "POST")
                {
                    await RespondAsync(stream, 405, "Method Not Allowed", "text/plain; charset=utf-8", [], ct).ConfigureAwait(false);
                    return;
                }

                // Only a positive Content-Length is accepted. A request without one, such as a
                // chunked body, gets 411.
                if (!headers.TryGetValue("Content-Length", out var lenText) || !int.TryParse(lenText, out var length) || length <= 0)
                {
                    await RespondAsync(stream, 411, "Length Required", "text/plain; charset=utf-8", [], ct).ConfigureAwait(false);
                    return;
                }

                // The size is checked before the buffer is allocated. For example, a post
                // declaring 40 MB is refused with 413 without any of its body being read.
                if (length > MaxUploadBytes)
                {
                    await RespondAsync(stream, 413, "Payload Too Large", "text/plain; charset=utf-8", [], ct).ConfigureAwait(false);
                    return;
                }

                var body = new byte[length];
                // Reads exactly Content-Length bytes. A body that ends early throws
                // EndOfStreamException, which the catch below takes.
                await stream.ReadExactlyAsync(body, ct).ConfigureAwait(false);
                headers.TryGetValue("Content-Type", out var contentType);
                headers.TryGetValue("X-File-Name", out var fileName);
                // The upload page percent-encodes X-File-Name with encodeURIComponent, so the name
                // is decoded here.
                bool taken = Receive(contentType ?? "", Uri.UnescapeDataString(fileName ?? ""), body);
                await RespondAsync(stream, taken ? 200 : 415, taken ? "OK" : "Unsupported Media Type", "text/plain; charset=utf-8", [], ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or OperationCanceledException or SocketException or EndOfStreamException)
        {
            // A phone that drops the connection or stalls loses only its own request.
        }
    }

    /// <summary>
    /// One upload: a picture goes on the current page and text into a text box, on the window's
    /// thread; any other file is kept in the share folder. False when nothing took it.
    /// </summary>
    internal bool Receive(string contentType, string fileName, byte[] body)
    {
        // Keeps the media type without its parameters, lowercased; for example,
        // "text/plain;charset=utf-8" becomes "text/plain".
        var media = contentType.Split(';')[0].Trim().ToLowerInvariant();
        if (media.StartsWith("image/", StringComparison.Ordinal))
            return _chrome.Dispatcher.Invoke(() => _chrome.CanAcceptCanvasDrop() && _chrome.InsertImage(body));
        if (media == "text/plain")
        {
            var text = Encoding.UTF8.GetString(body).Trim();
            // Text that is empty after trimming is refused, so the phone gets 415.
            return text.Length > 0 && _chrome.Dispatcher.Invoke(() => _chrome.CanAcceptCanvasDrop() && _chrome.InsertText(text));
        }

        var folder = _chrome.Dispatcher.Invoke(_chrome.GetShareFolderPath);
        if (string.IsNullOrEmpty(folder))
            return false;
        var dir = Path.Combine(folder, "Upload");
        Directory.CreateDirectory(dir);
        // GetFileName drops any directory part of the sent name, so the file is written inside
        // Upload.
        var name = Path.GetFileName(fileName);
        if (string.IsNullOrWhiteSpace(name))
            name = "upload-" + DateTime.Now.ToString("yyyyMMdd-HHmmss");
        var target = Path.Combine(dir, name);
        // Name clashes are numbered: if photo.jpg exists, photo (2).jpg is tried, then photo
        // (3).jpg, and so on.
        for (var n = 2; File.Exists(target); n++)
            target = Path.Combine(dir, Path.GetFileNameWithoutExtension(name) + " (" + n + ")" + Path.GetExtension(name));
        File.WriteAllBytes(target, body);
        // The prompt is posted rather than invoked, so the reply to the phone does not wait for
        // the user to answer it.
        _chrome.Dispatcher.BeginInvoke(() =>
        {
            if (_chrome.ShowActionOk(string.Format(Localizer.GetString("upload.file_saved"), Path.GetFileName(target))))
                Process.Start(new ProcessStartInfo("explorer.exe", "/select,\"" + target + "\"") { UseShellExecute = true });
        });
        return true;
    }

    private static string BuildUploadHtml()
    {
        // Localized strings are HTML-encoded before they go into the page.
        static string H(string key) => WebUtility.HtmlEncode(Localizer.GetString(key));
        return "<!doctype html><html><head><meta charset=\"utf-8\"><meta name=\"viewport\" content=\"width=device-width,initial-scale=1\">"
            + "<title>" + H("upload.title") + "</title><style>body{font-family:sans-serif;margin:24px;background:#1f2329;color:#eee}"
            + "button,input,textarea{font-size:18px;width:100%;margin:8px 0;box-sizing:border-box}textarea{height:120px}</style></head><body>"
            + "<h2>" + H("upload.title") + "</h2>"
            + "<input id=\"f\" type=\"file\" multiple>"
            + "<textarea id=\"t\"></textarea>"
            + "<button id=\"s\">" + H("upload.send") + "</button><p id=\"m\"></p>"
            + "<script>const m=document.getElementById('m');"
            + "async function post(body,type,name){const r=await fetch(location.pathname,{method:'POST',headers:{'Content-Type':type||'application/octet-stream','X-File-Name':encodeURIComponent(name||'')},body});if(!r.ok)throw r.status;}"
            + "document.getElementById('s').onclick=async()=>{m.textContent='…';try{"
            + "for(const f of document.getElementById('f').files)await post(f,f.type,f.name);"
            + "const t=document.getElementById('t').value.trim();if(t)await post(t,'text/plain;charset=utf-8','');"
            + "m.textContent='" + H("upload.done") + "';}catch(e){m.textContent='" + H("upload.failed") + " '+e;}};</script></body></html>";
    }

    private static async Task<string?> ReadLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var sb = new StringBuilder();
        var one = new byte[1];
        // Reads one byte at a time so that nothing past the line end is taken from the stream. CR
        // is dropped, LF ends the line, and a line stops growing at 4096 characters.
        while (sb.Length < 4096 && await stream.ReadAsync(one, ct).ConfigureAwait(false) == 1)
        {
            if (one[0] == '\n')
                return sb.ToString();
            if (one[0] != '\r')
                sb.Append((char)one[0]);
        }

        // Returns null only when the stream ends before any byte arrives. A last line without LF
        // is still returned.
        return sb.Length == 0 ? null : sb.ToString();
    }

    private static async Task<Dictionary<string, string>> ReadHeadersAsync(NetworkStream stream, CancellationToken ct)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        // An empty line or the end of the stream ends the headers. Lines without a colon, or
        // starting with one, are skipped, and a repeated header keeps its last value.
        while (await ReadLineAsync(stream, ct).ConfigureAwait(false) is { Length: > 0 } line)
        {
            int colon = line.IndexOf(':');
            if (colon > 0)
                headers[line[..colon].Trim()] = line[(colon + 1)..].Trim();
        }

        return headers;
    }

    private static async Task RespondAsync(NetworkStream stream, int status, string reason, string contentType, byte[] body, CancellationToken ct)
    {
        // Every reply carries Connection: close, so each connection serves one request.
        var head = Encoding.ASCII.GetBytes(
            "HTTP/1.0 " + status + " " + reason + "\r\nContent-Type: " + contentType + "\r\nContent-Length: " + body.Length
            + "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(head, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
    }
}
