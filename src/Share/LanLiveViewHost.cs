/*
 * Serves the live board to browsers on the LAN, using hand-parsed HTTP over a TCP listener. Start
 * picks a port and a token and builds ViewerUrl. Each connection goes to HandleClientAsync, which
 * serves the viewer page or, for the events path, keeps the connection open as a Viewer.
 * TryPublishJsonAsync records each packet through Remember, then writes it to every viewer and
 * drops any whose write fails. The publisher, the connection handlers and Stop all share _viewers,
 * _frames and _style, and touch them only under _gate. ViewerCountChanged is always raised after
 * the lock has been left.
 */
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CalmeFen.Share;

/// <summary>
/// Live view of the meeting board on the LAN: serves a viewer page at LAN IPv4:port/v/token (port
/// 17894, or the next free one up to 17910) and streams the packets the meeting publishes to every
/// open page as server-sent events at /v/token/events. A page that joins late first gets the last
/// style packet and the packets since the last snapshot or clear, so it shows the current board.
/// </summary>
internal sealed class LanLiveViewHost : ILiveStrokeHost
{
    private const int PreferredPort = 17894;
    private const int LastPort = 17910;
    /// <summary>
    /// Caps the bytes read for a request head, so a client that never sends a blank line cannot
    /// grow the buffer without end.
    /// </summary>
    private const int MaxRequestHeadBytes = 16 * 1024;

    private readonly Lock _gate = new();
    private readonly List<Viewer> _viewers = new();
    /// <summary>
    /// Holds the packets since the last snapBegin or clear, in order. A page that joins late gets
    /// them after _style.
    /// </summary>
    private readonly List<string> _frames = new();
    private string? _style;
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private string? _token;

    public string ViewerUrl { get; private set; } = string.Empty;

    public int ViewerCount
    {
        get
        {
            lock (_gate)
                return _viewers.Count;
        }
    }

    public event Action<int>? ViewerCountChanged;

    public bool IsActive => _listener != null;

    /// <summary>The host is its own server, so it is connected whenever it is listening.</summary>
    public bool IsConnected => IsActive;

    /// <summary>Starts listening and returns the viewer URL. Throws <see cref="NoLanNetworkException"/> without a LAN address.</summary>
    internal string Start()
    {
        Stop();
        var ip = LanNetworkUtil.GetPrimaryLanIpv4();
        if (string.IsNullOrEmpty(ip) || !IPAddress.TryParse(ip, out _))
            throw new NoLanNetworkException();

        LanFirewallAccess.EnsureInboundAllowed();

        var listener = _listener = LanTcpListener.StartOnFreePort(PreferredPort, LastPort);
        var token = _token = Guid.NewGuid().ToString("N")[..16];
        _cts = new CancellationTokenSource();
        ViewerUrl = "http://" + ip + ":" + ((IPEndPoint)listener.LocalEndpoint).Port + "/v/" + token;
        var ct = _cts.Token;
        _ = Task.Run(() => LanTcpListener.AcceptLoopAsync(listener, client => HandleClientAsync(client, token, ct), ct));
        return ViewerUrl;
    }

    internal void Stop()
    {
        // The state is taken and cleared first, and only then are the token cancelled and the
        // listener stopped. The viewers are emptied under _gate and their connections are closed
        // outside it.
        var listener = _listener;
        var cts = _cts;
        _listener = null;
        _cts = null;
        _token = null;
        ViewerUrl = string.Empty;
        try { cts?.Cancel(); } catch { /* ignore */ }
        try { listener?.Stop(); } catch { /* ignore */ }
        cts?.Dispose();

        Viewer[] open;
        lock (_gate)
        {
            open = _viewers.ToArray();
            _viewers.Clear();
            _frames.Clear();
            _style = null;
        }
        foreach (var v in open)
            v.Close();
        if (open.Length > 0)
            ViewerCountChanged?.Invoke(0);
    }

    public ValueTask DisposeAsync()
    {
        Stop();
        return ValueTask.CompletedTask;
    }

    /// <summary>Sends one packet to every open viewer page and keeps it for pages that join later.</summary>
    public async Task TryPublishJsonAsync(string json, CancellationToken cancellationToken = default)
    {
        // While the host is stopped nothing is kept, so a later Start begins with an empty replay.
        if (!IsActive || string.IsNullOrEmpty(json))
            return;

        Viewer[] open;
        lock (_gate)
        {
            // Remember and the copy of the viewer list happen under one lock, and a joining page
            // copies _frames and registers under the same lock. A page that joins at this moment
            // therefore gets this packet exactly once: either in its replay or by the send below.
            Remember(json);
            open = _viewers.ToArray();
        }

        var dropped = 0;
        foreach (var v in open)
        {
            // Sends run one viewer at a time, and each is bounded by Viewer's 60-second write
            // limit.
            if (!await v.TrySendAsync(json, cancellationToken).ConfigureAwait(false))
                dropped += Remove(v) ? 1 : 0;
        }
        if (dropped > 0)
            ViewerCountChanged?.Invoke(ViewerCount);
    }

    /// <summary>Callers hold _gate. A snapshot or clear starts the replay afresh; style is kept apart.</summary>
    private void Remember(string json)
    {
        // A style packet replaces the kept style and is not added to _frames. A snapBegin or clear
        // packet empties _frames and then becomes its first entry. Any other packet, including one
        // with no string t, is appended.
        switch (PacketType(json))
        {
            case "style":
                _style = json;
                return;
            case "snapBegin":
            case "clear":
                _frames.Clear();
                break;
        }
        _frames.Add(json);
    }

    private static string? PacketType(string json)
    {
        try
        {
            using var doc = JsonDocument.Parse(json);
            // Only a JSON object with a string t property has a type. Anything else, invalid JSON
            // included, gives null.
            return doc.RootElement.ValueKind == JsonValueKind.Object
                && doc.RootElement.TryGetProperty("t", out var t) && t.ValueKind == JsonValueKind.String
                ? t.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private bool Remove(Viewer v)
    {
        bool removed;
        lock (_gate)
            removed = _viewers.Remove(v);
        // Close runs whether or not the viewer was still listed, and it swallows any failure.
        v.Close();
        return removed;
    }

    private async Task HandleClientAsync(TcpClient client, string token, CancellationToken ct)
    {
        // Set only when the connection becomes a viewer. The Viewer then owns the client, so it is
        // not disposed here.
        var keep = false;
        try
        {
            var stream = client.GetStream();
            // ReadRequestAsync has already stripped the query string from the path.
            var (method, path) = await ReadRequestAsync(stream, ct).ConfigureAwait(false);
            var page = "/v/" + token;
            if (method != "GET")
            {
                await WriteAsync(stream, "405 Method Not Allowed", "text/plain", "Method not allowed", ct).ConfigureAwait(false);
            }
            else if (path == page)
            {
                await WriteAsync(stream, "200 OK", "text/html; charset=utf-8", ViewerHtml, ct).ConfigureAwait(false);
            }
            else if (path == page + "/events")
            {
                keep = await OpenEventStreamAsync(client, stream, ct).ConfigureAwait(false);
            }
            else
            {
                await WriteAsync(stream, "404 Not Found", "text/plain", "Not found", ct).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
        {
        }
        finally
        {
            if (!keep)
                client.Dispose();
        }
    }

    /// <summary>Registers the page as a viewer and replays the current board to it.</summary>
    private async Task<bool> OpenEventStreamAsync(TcpClient client, NetworkStream stream, CancellationToken ct)
    {
        // The event-stream header has no Content-Length and asks for keep-alive, so the response
        // stays open for events.
        var head = "HTTP/1.1 200 OK\r\nContent-Type: text/event-stream\r\nCache-Control: no-cache\r\n" +
                   "Connection: keep-alive\r\nAccess-Control-Allow-Origin: *\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);

        var viewer = new Viewer(client, stream);
        List<string> replay;
        int count;
        lock (_gate)
        {
            // Stop may have run while the header was being written. In that case the page is not
            // registered, and false lets the handler dispose the connection.
            if (_listener == null)
                return false;
            // The replay is copied under the lock and sent after it, so publishing is not held up
            // by this page.
            replay = new List<string>(_frames.Count + 1);
            if (_style != null)
                replay.Add(_style);
            replay.AddRange(_frames);
            _viewers.Add(viewer);
            count = _viewers.Count;
        }
        ViewerCountChanged?.Invoke(count);

        foreach (var json in replay)
        {
            if (!await viewer.TrySendAsync(json, ct).ConfigureAwait(false))
            {
                if (Remove(viewer))
                    ViewerCountChanged?.Invoke(ViewerCount);
                // Returns true even after a failed replay, because Remove has already closed the
                // client.
                return true;
            }
        }

        // A closed page shows up as the end of its (otherwise silent) request stream.
        _ = Task.Run(async () =>
        {
            var buf = new byte[256];
            try
            {
                while (await stream.ReadAsync(buf, ct).ConfigureAwait(false) > 0) { }
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
            }
            if (Remove(viewer))
                ViewerCountChanged?.Invoke(ViewerCount);
        }, CancellationToken.None);
        return true;
    }

    private static async Task<(string Method, string Path)> ReadRequestAsync(NetworkStream stream, CancellationToken ct)
    {
        var head = new List<byte>(512);
        var one = new byte[1];
        // Reads byte by byte until CRLF CRLF, the end of the stream or the cap, so no byte past
        // the head is taken.
        while (head.Count < MaxRequestHeadBytes)
        {
            if (await stream.ReadAsync(one, ct).ConfigureAwait(false) == 0)
                break;
            head.Add(one[0]);
            var n = head.Count;
            if (n >= 4 && head[n - 4] == '\r' && head[n - 3] == '\n' && head[n - 2] == '\r' && head[n - 1] == '\n')
                break;
        }
        var text = Encoding.ASCII.GetString(head.ToArray());
        var line = text.Split("\r\n", 2)[0].Split(' ');
        // A malformed request line gives an empty method and path, which the handler answers with
        // 405.
        if (line.Length < 2)
            return (string.Empty, string.Empty);
        var path = line[1];
        var q = path.IndexOf('?');
        return (line[0], q >= 0 ? path[..q] : path);
    }

    private static async Task WriteAsync(NetworkStream stream, string status, string contentType, string body, CancellationToken ct)
    {
        var bytes = Encoding.UTF8.GetBytes(body);
        var head = $"HTTP/1.1 {status}\r\nContent-Type: {contentType}\r\nContent-Length: {bytes.Length}\r\n" +
                   "Cache-Control: no-store\r\nConnection: close\r\n\r\n";
        await stream.WriteAsync(Encoding.ASCII.GetBytes(head), ct).ConfigureAwait(false);
        await stream.WriteAsync(bytes, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>One open viewer page: its connection, written to one packet at a time.</summary>
    private sealed class Viewer(TcpClient client, NetworkStream stream)
    {
        /// <summary>
        /// Serialises writes, since a replay and a live publish can target the same page at once.
        /// </summary>
        private readonly SemaphoreSlim _write = new(1, 1);

        internal async Task<bool> TrySendAsync(string json, CancellationToken ct)
        {
            // An event's data lines may not hold a bare newline, so each line goes on its own data: line.
            var frame = "data: " + json.Replace("\r", string.Empty).Replace("\n", "\ndata: ") + "\n\n";
            var bytes = Encoding.UTF8.GetBytes(frame);
            try
            {
                await _write.WaitAsync(ct).ConfigureAwait(false);
                try
                {
                    // A page that stops reading must not hold _write, and every later packet, forever.
                    using var timeout = CancellationTokenSource.CreateLinkedTokenSource(ct);
                    timeout.CancelAfter(TimeSpan.FromSeconds(60));
                    await stream.WriteAsync(bytes, timeout.Token).ConfigureAwait(false);
                    await stream.FlushAsync(timeout.Token).ConfigureAwait(false);
                }
                finally
                {
                    _write.Release();
                }
                return true;
            }
            catch (Exception ex) when (ex is IOException or SocketException or OperationCanceledException or ObjectDisposedException)
            {
                // A failed or timed-out write returns false, and every caller then removes the
                // viewer.
                return false;
            }
        }

        internal void Close()
        {
            try { client.Dispose(); } catch { /* ignore */ }
        }
    }

    /// <summary>
    /// The script opens an EventSource on the events path and passes each parsed message to
    /// packet(). On every open it clears st and resets strokes.
    /// </summary>
    private const string ViewerHtml = CloudPage.ViewerHead + "\n" + """
const es=new EventSource(location.pathname+'/events');
es.onopen=()=>{st.textContent='';strokes=[];};
es.onmessage=e=>packet(JSON.parse(e.data));
es.onerror=()=>{st.textContent='…';};
addEventListener('resize',fit);fit();
</script></body></html>
""";
}
