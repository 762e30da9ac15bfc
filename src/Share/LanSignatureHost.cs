/*
 * Runs a small HTTP/1.0 server on a raw TcpListener so that a phone on the same LAN can open a
 * handwriting page, draw strokes and POST them back. Start picks the LAN IPv4 address, opens the
 * firewall and makes a 16-hex token. It binds the first free port from 17892 upward and starts
 * AcceptLoopAsync, which passes each connection and a token snapshot to HandleClientAsync. That
 * handler serves BuildSignHtml on GET or HEAD. On POST it parses JSON with
 * TryParseSignatureRequest, tracks submitting client ids in a locked set and raises
 * SignatureRequestReceived. Stop releases everything and clears the token, URL and set, and Start
 * always calls Stop first.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.Json;

namespace CalmeFen.Share;

/// <summary>
/// 手写签名局域网主机：优先 17892，被占用则向上试探；签名地址为 局域网 IPv4:端口/g/token。
/// </summary>
/// <remarks>
/// 同一 clientId 提交后再次提交返回 409，须先撤回才能再提交；
/// Content-Length &gt;512KB 返回 413。
/// </remarks>
internal sealed class LanSignatureHost : ISignatureInkHost, IDisposable
{
    /// <summary>
    /// First port tried; Start adds the attempt index, so with MaxPortAttempts = 20 the candidates
    /// are 17892 through 17911.
    /// </summary>
    private const int PreferredPort = 17892;
    private const int MaxPortAttempts = 20;
    /// <summary>
    /// 512 * 1024 = 524288 bytes; a POST whose Content-Length exceeds this gets 413 before any body
    /// byte is read.
    /// </summary>
    private const int MaxJsonBytes = 512 * 1024;
    /// <summary>
    /// More strokes than this rejects the whole request, while an over-long single stroke is only
    /// skipped (see MaxPointsPerStroke).
    /// </summary>
    private const int MaxStrokes = 80;
    /// <summary>
    /// A stroke above this count is dropped silently; the other strokes are still used.
    /// </summary>
    private const int MaxPointsPerStroke = 4000;
    /// <summary>
    /// Counts only points that survive filtering, summed over kept strokes; passing it rejects the
    /// whole request, e.g. five full strokes of 4000 are exactly 20000 and pass, one more point
    /// fails.
    /// </summary>
    private const int MaxTotalPoints = 20000;

    /// <summary>
    /// Each connection gets its own cancellation source with this delay, and its token is passed to
    /// every read and write, so one slow or silent client is cut off after 60 seconds.
    /// </summary>
    private static readonly TimeSpan ClientIoTimeout = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Case-insensitive matching lets the page's camelCase keys (clientId, revoke, strokes, points,
    /// x, y) bind to the PascalCase properties below.
    /// </summary>
    private static readonly JsonSerializerOptions JsonOpts = new()
    {
        PropertyNameCaseInsensitive = true
    };

    /// <summary>单次提交的 JSON；<see cref="Revoke"/> 为 true 表示撤回。</summary>
    private sealed class PayloadDto
    {
        /// <summary>
        /// Required for both submit and revoke; TrySanitizeClientId trims and checks it.
        /// </summary>
        public string? ClientId { get; set; }

        public bool Revoke { get; set; }

        /// <summary>
        /// Ignored when Revoke is true.
        /// </summary>
        public List<StrokeDto>? Strokes { get; set; }
    }

    private sealed class StrokeDto
    {
        public List<PointDto>? Points { get; set; }
    }

    private sealed class PointDto
    {
        public float X { get; set; }

        public float Y { get; set; }
    }

    /// <summary>
    /// Set by Start only after a successful bind; Stop snapshots and nulls it, and IsRunning is
    /// derived from it.
    /// </summary>
    private TcpListener? _listener;
    private CancellationTokenSource? _cts;
    private Task? _acceptLoopTask;
    private int _listenPort;
    /// <summary>
    /// Read by AcceptLoopAsync at each accept; Stop sets it to null and each Start replaces it,
    /// which changes the URL path.
    /// </summary>
    private string? _token;
    /// <summary>
    /// Client ids with an accepted, unrevoked submission. Ordinal comparison means ids differing
    /// only in case are distinct. Handlers run concurrently on the thread pool, so every access
    /// goes through _clientsLock.
    /// </summary>
    private readonly HashSet<string> _submittedClients = new(StringComparer.Ordinal);
    private readonly Lock _clientsLock = new();

    public string? SignUrl { get; private set; }

    internal bool IsBoundToIpv4(string ip) =>
        !string.IsNullOrEmpty(SignUrl) && !string.IsNullOrEmpty(ip) &&
        Uri.TryCreate(SignUrl, UriKind.Absolute, out var u) &&
        string.Equals(u.Host, ip, StringComparison.OrdinalIgnoreCase);

    /// <summary>监听已启动。</summary>
    internal bool IsRunning => _listener != null;

    /// <inheritdoc />
    public bool IsSessionActive => IsRunning;

    /// <inheritdoc />
    public TimeSpan Remaining => IsRunning ? TimeSpan.MaxValue : TimeSpan.Zero;

    /// <inheritdoc />
    public event Action<SignatureInkRequest>? SignatureRequestReceived;

    /// <summary>
    /// Restarts from scratch: Stop runs first, so the previous listener, token and submitted ids
    /// are discarded. Throws NoLanNetworkException when no usable IPv4 is found and
    /// InvalidOperationException wrapping the last bind error once every port fails.
    /// </summary>
    internal string Start()
    {
        Stop();
        var ip = LanNetworkUtil.GetPrimaryLanIpv4();
        if (string.IsNullOrEmpty(ip))
            throw new NoLanNetworkException();
        if (!IPAddress.TryParse(ip, out var ipAddress) || ipAddress == null)
            throw new NoLanNetworkException();

        // Runs before any bind.
        LanFirewallAccess.EnsureInboundAllowed();

        // Format "N" yields 32 hex digits with no dashes; the first 16 form the secret path
        // segment /g/<token>.
        _token = Guid.NewGuid().ToString("N")[..16];
        var path = "/g/" + _token;
        Exception? lastError = null;
        for (var i = 0; i < MaxPortAttempts; i++)
        {
            int port = PreferredPort + i;
            // Listens on every interface, although the URL advertises only the chosen LAN address.
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                _listener = listener;
                // Reads the bound port back from the endpoint rather than assuming the requested
                // one.
                _listenPort = ((IPEndPoint)listener.LocalEndpoint).Port;
                SignUrl = "http://" + ip + ":" + _listenPort + path;
                _cts = new CancellationTokenSource();
                var ct = _cts.Token;
                // The listener and token are captured as locals, so the loop keeps its own
                // listener even after Stop nulls the fields.
                _acceptLoopTask = Task.Run(() => AcceptLoopAsync(listener, ct));
                return SignUrl;
            }
            catch (Exception ex)
            {
                lastError = ex;
                // Releases the failed listener before the next port is tried.
                try { listener.Stop(); } catch { /* ignore */ }
            }
        }

        // Reached only when all 20 ports failed; clears the token so nothing from this attempt
        // remains.
        _token = null;
        SignUrl = null;
        throw new InvalidOperationException(Localizer.GetString("message.start_fail"), lastError);
    }

    /// <summary>
    /// Snapshots then nulls every field first, so IsRunning becomes false at once and a repeated
    /// Stop finds nothing to release. Order matters: cancel the token, wake the pending accept,
    /// wait briefly for the loop, then stop the listener and dispose the source.
    /// </summary>
    public void Stop()
    {
        var cts = _cts;
        var acceptTask = _acceptLoopTask;
        var listener = _listener;
        int port = _listenPort;
        _cts = null;
        _acceptLoopTask = null;
        _listener = null;
        _listenPort = 0;

        try { cts?.Cancel(); } catch { /* ignore */ }

        // AcceptTcpClientAsync is called without the token, so cancelling alone does not wake it;
        // a loopback connection completes the accept, and the loop sees cancellation and disposes
        // that client.
        TryUnblockAccept(port);

        if (acceptTask != null)
        {
            // Bounded at 500 ms; if the loop is still waiting, listener.Stop below makes its
            // accept throw, which the loop treats as its exit.
            try { acceptTask.Wait(TimeSpan.FromMilliseconds(500)); } catch { /* ignore */ }
        }

        if (listener != null)
        {
            try { listener.Stop(); } catch { /* ignore */ }
        }

        try { cts?.Dispose(); } catch { /* ignore */ }
        _token = null;
        SignUrl = null;
        // Cleared so the next session accepts the same client id again.
        lock (_clientsLock)
            _submittedClients.Clear();
    }

    /// <summary>
    /// Port 0 means nothing was bound, so no connection is tried; connect failures are ignored.
    /// </summary>
    private static void TryUnblockAccept(int port)
    {
        if (port <= 0) return;
        try
        {
            using var dummy = new TcpClient();
            dummy.Connect(IPAddress.Loopback, port);
        }
        catch { /* ignore */ }
    }

    public void Dispose() => Stop();

    /// <summary>
    /// Runs until cancellation or until the listener is stopped, which surfaces as
    /// ObjectDisposedException, SocketException or InvalidOperationException and ends the loop. Any
    /// other accept error is logged and the loop keeps accepting.
    /// </summary>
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
                CrashLogger.LogException("LanSignatureHost: Accept", ex);
                continue;
            }

            // A connection accepted after cancellation, such as the loopback one from
            // TryUnblockAccept, is closed and not handled.
            if (ct.IsCancellationRequested)
            {
                try { client.Dispose(); } catch { /* ignore */ }
                break;
            }

            // The handler compares the path against the token current at accept time, not against
            // whatever _token becomes later.
            var tokenSnapshot = _token;
            // Not awaited, so clients are served concurrently; HandleClientAsync catches its own
            // exceptions.
            _ = Task.Run(() => HandleClientAsync(client, tokenSnapshot));
        }
    }

    /// <summary>
    /// Handles exactly one request per connection; every response says Connection: close and the
    /// client is disposed on return. Checks run in order: request line, path and token (404),
    /// method (405 for anything but GET, HEAD or POST), content type, length (413 when too large),
    /// body, parse (400 each), duplicate (409). Timeouts end quietly and other errors are logged.
    /// </summary>
    private async Task HandleClientAsync(TcpClient client, string? token)
    {
        using var timeoutCts = new CancellationTokenSource(ClientIoTimeout);
        var ct = timeoutCts.Token;
        try
        {
            using (client)
            using (var stream = client.GetStream())
            {
                var requestLine = await ReadHttpRequestLineAsync(stream, ct).ConfigureAwait(false);
                var headers = await ReadHeadersAsync(stream, ct).ConfigureAwait(false);
                // An empty line or a connection closed before any byte gives a null line and a
                // 400.
                if (string.IsNullOrEmpty(requestLine))
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                // "POST /g/abc HTTP/1.1" splits into three parts; only the method and the target
                // are used.
                var lineParts = requestLine.Split(' ');
                if (lineParts.Length < 2)
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                var method = lineParts[0];
                var reqPath = ExtractRequestPath(lineParts[1]);
                var expectPath = "/g/" + token;
                // A null token or a wrong path gives 404, which the page treats as an expired
                // session.
                if (string.IsNullOrEmpty(token) || !string.Equals(reqPath, expectPath, StringComparison.OrdinalIgnoreCase))
                {
                    await WriteSimpleResponseAsync(stream, 404, "Not Found",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                // HEAD gets the same status and Content-Length as GET but no body.
                if (string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase) ||
                    string.Equals(method, "HEAD", StringComparison.OrdinalIgnoreCase))
                {
                    var html = Encoding.UTF8.GetBytes(BuildSignHtml());
                    bool writeBody = string.Equals(method, "GET", StringComparison.OrdinalIgnoreCase);
                    await WriteHtmlResponseAsync(stream, html, writeBody, ct).ConfigureAwait(false);
                    return;
                }

                if (!string.Equals(method, "POST", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteSimpleResponseAsync(stream, 405, "Method Not Allowed",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                // E.g. "application/json; charset=utf-8" reduces to "application/json"; a missing
                // header becomes "" and is rejected with 400.
                var contentType = GetHeader(headers, "Content-Type") ?? "";
                int semi = contentType.IndexOf(';');
                var media = (semi >= 0 ? contentType[..semi] : contentType).Trim();
                if (!string.Equals(media, "application/json", StringComparison.OrdinalIgnoreCase))
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                // A missing, unparseable or zero Content-Length is a 400, so a body is only ever
                // read with a known length.
                if (!TryGetContentLength(headers, out int contentLength) || contentLength <= 0)
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }
                if (contentLength > MaxJsonBytes)
                {
                    await WriteSimpleResponseAsync(stream, 413, "Payload Too Large",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                // A shorter array means the peer closed early; the length check below then gives
                // 400.
                var body = await ReadExactAsync(stream, contentLength, ct).ConfigureAwait(false);
                if (body.Length != contentLength)
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                if (!TryParseSignatureRequest(body, out var signReq) || signReq == null)
                {
                    await WriteSimpleResponseAsync(stream, 400, "Bad Request",
                        "text/plain; charset=utf-8", Utf8Local("sign.mobile.err"), ct).ConfigureAwait(false);
                    return;
                }

                // Revoke removes the id whether or not it was present, then still raises the event
                // and returns 200.
                if (signReq.Revoke)
                {
                    lock (_clientsLock)
                        _submittedClients.Remove(signReq.ClientId);
                }
                else
                {
                    // Add returns false when this id already has an unrevoked submission; the 409
                    // makes the page mark itself as already submitted.
                    bool duplicate;
                    lock (_clientsLock)
                        duplicate = !_submittedClients.Add(signReq.ClientId);
                    if (duplicate)
                    {
                        await WriteSimpleResponseAsync(stream, 409, "Conflict",
                            "text/plain; charset=utf-8", Utf8Local("sign.mobile.already"), ct).ConfigureAwait(false);
                        return;
                    }
                }

                // Raised on this handler's thread-pool thread. A subscriber exception is logged
                // and the client still gets 200, and the id stays in the submitted set.
                try
                {
                    SignatureRequestReceived?.Invoke(signReq);
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("LanSignatureHost: SignatureRequestReceived", ex);
                }

                await WriteSimpleResponseAsync(stream, 200, "OK",
                    "application/json; charset=utf-8", Encoding.UTF8.GetBytes("{\"ok\":true}"), ct).ConfigureAwait(false);
                return;
            }
        }
        catch (OperationCanceledException)
        {
            return;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("LanSignatureHost: HandleClient", ex);
        }
    }

    /// <summary>未知字段：ignore-unknown；JSON 不可解析：拒绝。</summary>
    internal static bool TryParseSignatureRequest(byte[] jsonUtf8, out SignatureInkRequest? request)
    {
        // Every failing path returns false and leaves request null. Revoke needs only a valid
        // client id. A submit needs 1 to 80 strokes and at least one stroke kept after filtering,
        // and the kept points must total at most 20000.
        request = null;
        if (jsonUtf8 == null || jsonUtf8.Length == 0)
            return false;

        PayloadDto? dto;
        try
        {
            // Malformed JSON or wrong value types throw, and any exception is turned into false.
            dto = JsonSerializer.Deserialize<PayloadDto>(jsonUtf8, JsonOpts);
        }
        catch (Exception)
        {
            return false;
        }

        if (dto == null || !TrySanitizeClientId(dto.ClientId, out var cid))
            return false;

        if (dto.Revoke)
        {
            request = new SignatureInkRequest(cid, true, null);
            return true;
        }

        // Zero strokes, or more than MaxStrokes, rejects the request outright.
        if (dto.Strokes == null || dto.Strokes.Count == 0 || dto.Strokes.Count > MaxStrokes)
            return false;

        var strokes = new List<SignatureInkStroke>(dto.Strokes.Count);
        int total = 0;
        foreach (var s in dto.Strokes)
        {
            // A stroke that is null, has null points, fewer than 2 or more than MaxPointsPerStroke
            // points is skipped without failing the request.
            if (s?.Points == null || s.Points.Count < 2 || s.Points.Count > MaxPointsPerStroke)
                continue;
            var pts = new List<SignatureInkPoint>(s.Points.Count);
            foreach (var p in s.Points)
            {
                // NaN and infinities are dropped point by point, so a 3-point stroke with one NaN
                // keeps 2 points, while a 2-point stroke with one NaN is then skipped.
                if (!float.IsFinite(p.X) || !float.IsFinite(p.Y))
                    continue;
                pts.Add(new SignatureInkPoint(p.X, p.Y));
            }
            if (pts.Count >= 2)
            {
                // The running total includes only kept points of kept strokes.
                total += pts.Count;
                if (total > MaxTotalPoints)
                    return false;
                strokes.Add(new SignatureInkStroke(pts));
            }
        }

        // Reached with nothing kept when every stroke was skipped, e.g. all single-point taps.
        if (strokes.Count == 0)
            return false;
        request = new SignatureInkRequest(cid, false, strokes);
        return true;
    }

    /// <summary>
    /// After trimming, the id must be 8 to 64 characters of letters, digits, '-' or '_'.
    /// char.IsLetterOrDigit accepts Unicode letters, so this is looser than the page's ASCII-only
    /// pattern; e.g. "  abc  " trims to 3 characters and fails.
    /// </summary>
    private static bool TrySanitizeClientId(string? raw, out string id)
    {
        id = (raw ?? "").Trim();
        if (id.Length < 8 || id.Length > 64)
            return false;
        foreach (var c in id)
        {
            if (!(char.IsLetterOrDigit(c) || c == '-' || c == '_'))
                return false;
        }
        return true;
    }

    /// <summary>
    /// Error bodies are localized text encoded as UTF-8, matching the charset in their
    /// Content-Type.
    /// </summary>
    private static byte[] Utf8Local(string key) =>
        Encoding.UTF8.GetBytes(Localizer.GetString(key));

    /// <summary>
    /// Rebuilt for every GET or HEAD from a fixed template, with placeholders replaced ordinally.
    /// Visible texts are HTML-encoded and script texts become JSON string literals. The page keeps
    /// its client id and a done flag in localStorage keyed by its path, so a new token starts
    /// fresh. It rotates the stage 90 degrees in portrait and maps touches back, and rescales
    /// strokes on resize. Resign sends a revoke. A 404, 410 or network error shows the expired
    /// panel.
    /// </summary>
    internal static string BuildSignHtml()
    {
        // Inserted without encoding into the lang attribute.
        var js = Localizer.HtmlLanguage;
        return @"<!DOCTYPE html>
<html lang=""__LANG__"" dir=""__DIR__"">
<head>
<meta charset=""utf-8""/>
<meta name=""viewport"" content=""width=device-width,initial-scale=1,maximum-scale=1,user-scalable=no,viewport-fit=cover""/>
<title>__TITLE__</title>
<style>
  *{box-sizing:border-box;-webkit-tap-highlight-color:transparent;
       -webkit-user-select:none;user-select:none;-webkit-touch-callout:none;-webkit-user-drag:none}
  html,body{margin:0;width:100%;height:100%;overflow:hidden;overscroll-behavior:none;touch-action:none;
       background:#f5f5f5;font-family:-apple-system,BlinkMacSystemFont,""Segoe UI"",Roboto,""PingFang SC"",""Microsoft YaHei"",sans-serif;color:#222}
  #stage{position:absolute;top:0;left:0;overflow:hidden;background:#f5f5f5;touch-action:none;-webkit-user-select:none;user-select:none}
  #mainPanel{position:absolute;inset:0;display:flex;flex-direction:column;padding:8px;gap:8px}
  .pad{position:relative;flex:1 1 auto;min-width:0;min-height:0;background:#fff;border-radius:12px;box-shadow:0 1px 3px rgba(0,0,0,.07);
       overflow:hidden;touch-action:none;-webkit-user-select:none;user-select:none}
  canvas{display:block;width:100%;height:100%;touch-action:none;-webkit-user-select:none;user-select:none}
  .footer{flex:0 0 auto}
  .row{display:flex;gap:8px}
  button.btn{flex:1;text-align:center;background:#0078d4;color:#fff;border-radius:8px;
            padding:12px 8px;font-size:.95rem;font-weight:500;cursor:pointer;border:0}
  button.btn.secondary{background:#fff;color:#0078d4;border:1px solid #0078d4}
  button.btn:disabled{opacity:.45}
  #hint{position:absolute;left:0;right:0;top:46%;transform:translateY(-50%);text-align:center;
        pointer-events:none;color:#c8c8c8;font-size:1.55rem;font-weight:600;}
  #signLine{position:absolute;left:10%;right:10%;bottom:calc(1.55rem * 1.35 + 16px);border-top:1px dashed #d5d5d5;height:0;pointer-events:none;}
  #status{position:absolute;left:8px;right:8px;bottom:8px;margin:0;min-height:0;font-size:1.55rem;font-weight:600;
          line-height:1.35;text-align:center;pointer-events:none;text-shadow:0 0 4px #fff,0 0 4px #fff}
  #status.err{color:#c42b1c}
  #status.ok{color:#0f7b0f}
  #expiredPanel{display:none;height:100%;padding:24px 20px}
  #expiredPanel .card{background:#fff;border-radius:12px;padding:24px 20px;box-shadow:0 1px 4px rgba(0,0,0,.08)}
  #expiredPanel h1{font-size:1.25rem;margin:0 0 12px;font-weight:600}
  #expiredPanel .msg{margin:0;color:#c42b1c;font-size:1.05rem;line-height:1.5}
</style>
</head>
<body>
  <div id=""stage"">
    <div id=""mainPanel"">
      <div class=""pad""><canvas id=""pad""></canvas><div id=""hint""><div>__HINT__</div></div><div id=""signLine""></div><div id=""status""></div></div>
      <div class=""footer"">
        <div class=""row"">
          <button class=""btn secondary"" id=""resignBtn"" type=""button"">__RESIGN__</button>
          <button class=""btn"" id=""submitBtn"" type=""button"">__SUBMIT__</button>
        </div>
      </div>
    </div>
    <div id=""expiredPanel"">
      <div class=""card"">
        <h1>__TITLE__</h1>
        <p class=""msg"">__EXPIRED__</p>
      </div>
    </div>
  </div>
<script>
(function(){
  const I18N={
    needInk:__JS_NEED_INK__,
    wait:__JS_WAIT__,
    success:__JS_SUCCESS__,
    already:__JS_ALREADY__,
    resignOk:__JS_RESIGN_OK__,
    fail:__JS_FAIL__,
    expired:__JS_EXPIRED__
  };
  var expired=false;
  function showExpired(){
    if(expired)return;
    expired=true;
    var main=document.getElementById('mainPanel');
    var panel=document.getElementById('expiredPanel');
    if(main)main.style.display='none';
    if(panel)panel.style.display='block';
  }
  document.addEventListener('contextmenu',function(e){e.preventDefault();},{passive:false});
  document.addEventListener('selectstart',function(e){e.preventDefault();});
  document.addEventListener('selectionchange',function(){
    var sel=window.getSelection();
    if(sel&&sel.removeAllRanges)sel.removeAllRanges();
  });
  const stage=document.getElementById('stage');
  const canvas=document.getElementById('pad');
  const ctx=canvas.getContext('2d');
  const status=document.getElementById('status');
  const hint=document.getElementById('hint');
  const submitBtn=document.getElementById('submitBtn');
  const resignBtn=document.getElementById('resignBtn');
  function setStatus(t,cls){if(!status)return;status.textContent=t||'';status.className=cls||'';}
  function hasInk(){
    for(var i=0;i<strokes.length;i++)
      if(strokes[i]&&strokes[i].length>=2)return true;
    return false;
  }
  function updateHint(){
    if(!hint)return;
    hint.style.display=(!submitted&&!current&&!hasInk())?'':'none';
  }
  var strokes=[];
  var current=null;
  var submitted=false;
  var cachedClientId=null;
  var clientKey='xs-sign-'+location.pathname;
  var submittedKey=clientKey+'-done';
  function newClientId(){
    var s='id'+Date.now().toString(36)+Math.random().toString(36).slice(2,12);
    return s.replace(/[^A-Za-z0-9_-]/g,'').slice(0,64);
  }
  function isClientId(id){
    return typeof id==='string'&&/^[A-Za-z0-9_-]{8,64}$/.test(id);
  }
  function clientId(){
    if(isClientId(cachedClientId))return cachedClientId;
    try{
      var id=localStorage.getItem(clientKey);
      if(!isClientId(id))id=newClientId();
      localStorage.setItem(clientKey,id);
      cachedClientId=id;
      return id;
    }catch(e){
      cachedClientId=newClientId();
      return cachedClientId;
    }
  }
  function setSubmitted(on){
    submitted=!!on;
    if(submitBtn)submitBtn.disabled=submitted;
    try{
      if(submitted)localStorage.setItem(submittedKey,'1');
      else localStorage.removeItem(submittedKey);
    }catch(e){}
  }
  var lastCssW=0,lastCssH=0;
  var forcedLandscape=false;
  var layoutVw=0;
  function viewportSize(){
    var vv=window.visualViewport;
    if(vv&&vv.width>1&&vv.height>1)
      return {w:Math.round(vv.width),h:Math.round(vv.height)};
    return {w:window.innerWidth,h:window.innerHeight};
  }
  function layoutStage(){
    var size=viewportSize();
    var vw=size.w;
    var vh=size.h;
    layoutVw=vw;
    forcedLandscape=vh>vw;
    stage.style.top='0';
    if(forcedLandscape){
      stage.style.width=vh+'px';
      stage.style.height=vw+'px';
      stage.style.left=vw+'px';
      stage.style.transformOrigin='top left';
      stage.style.transform='rotate(90deg)';
    }else{
      stage.style.width=vw+'px';
      stage.style.height=vh+'px';
      stage.style.left='0';
      stage.style.transform='none';
    }
    resizeCanvas();
  }
  function resizeCanvas(){
    var wrap=canvas.parentElement;
    var dpr=window.devicePixelRatio||1;
    var w=Math.max(1,wrap.clientWidth);
    var h=Math.max(1,wrap.clientHeight);
    if(lastCssW>1&&lastCssH>1&&(w!==lastCssW||h!==lastCssH)){
      var sx=w/lastCssW,sy=h/lastCssH;
      for(var i=0;i<strokes.length;i++){
        for(var j=0;j<strokes[i].length;j++){
          strokes[i][j].x*=sx;
          strokes[i][j].y*=sy;
        }
      }
    }
    lastCssW=w;
    lastCssH=h;
    canvas.width=Math.round(w*dpr);
    canvas.height=Math.round(h*dpr);
    redraw();
  }
  function strokeStyle(){
    ctx.lineCap='round';
    ctx.lineJoin='round';
    ctx.strokeStyle='#2A2E32';
    ctx.lineWidth=2.4;
  }
  function redraw(){
    var dpr=window.devicePixelRatio||1;
    ctx.setTransform(1,0,0,1,0,0);
    ctx.clearRect(0,0,canvas.width,canvas.height);
    ctx.setTransform(dpr,0,0,dpr,0,0);
    strokeStyle();
    for(var i=0;i<strokes.length;i++){
      var pts=strokes[i];
      if(!pts||pts.length<2)continue;
      ctx.beginPath();
      ctx.moveTo(pts[0].x,pts[0].y);
      for(var j=1;j<pts.length;j++)ctx.lineTo(pts[j].x,pts[j].y);
      ctx.stroke();
    }
  }
  function stagePoint(e){
    var src=e.touches&&e.touches[0]?e.touches[0]:e;
    if(forcedLandscape)
      return {x:src.clientY,y:layoutVw-src.clientX};
    return {x:src.clientX,y:src.clientY};
  }
  function cssPoint(e){
    var sp=stagePoint(e);
    var x=0,y=0,el=canvas;
    while(el&&el!==stage){
      x+=el.offsetLeft;
      y+=el.offsetTop;
      el=el.offsetParent;
    }
    return {x:sp.x-x,y:sp.y-y};
  }
  function down(e){
    if(expired||submitted)return;
    e.preventDefault();
    tryLockLandscape();
    current=[];
    current.push(cssPoint(e));
    strokes.push(current);
    updateHint();
  }
  function move(e){
    if(!current)return;
    e.preventDefault();
    var p=cssPoint(e);
    var last=current[current.length-1];
    if(last&&Math.abs(last.x-p.x)<0.4&&Math.abs(last.y-p.y)<0.4)return;
    current.push(p);
    ctx.beginPath();
    ctx.moveTo(last.x,last.y);
    ctx.lineTo(p.x,p.y);
    ctx.stroke();
    updateHint();
  }
  function up(e){
    if(e)e.preventDefault();
    current=null;
    updateHint();
  }
  function tryLockLandscape(){
    try{
      var o=screen.orientation||screen.mozOrientation;
      if(o&&o.lock)o.lock('landscape').catch(function(){});
    }catch(ex){}
  }
  canvas.addEventListener('pointerdown',function(e){
    try{canvas.setPointerCapture(e.pointerId);}catch(ex){}
    down(e);
  },{passive:false});
  canvas.addEventListener('pointermove',move,{passive:false});
  canvas.addEventListener('pointerup',up,{passive:false});
  canvas.addEventListener('pointercancel',up,{passive:false});
  window.addEventListener('resize',layoutStage);
  window.addEventListener('orientationchange',layoutStage);
  if(window.visualViewport)window.visualViewport.addEventListener('resize',layoutStage);
  layoutStage();
  setTimeout(layoutStage,120);
  tryLockLandscape();
  try{if(localStorage.getItem(submittedKey)==='1'){setSubmitted(true);setStatus(I18N.already,'err big');}}catch(e){}
  updateHint();
  resignBtn.addEventListener('click',async function(){
    if(expired){showExpired();return;}
    function clearPad(){
      strokes=[];
      current=null;
      redraw();
      setSubmitted(false);
      updateHint();
    }
    if(!submitted){
      clearPad();
      setStatus('','');
      return;
    }
    resignBtn.disabled=true;
    setStatus(I18N.wait,'');
    try{
      const res=await fetch(location.href,{
        method:'POST',
        headers:{'Content-Type':'application/json'},
        body:JSON.stringify({clientId:clientId(),revoke:true})
      });
      if(res.status===410||res.status===404){
        showExpired();
        setStatus(I18N.expired,'err');
        return;
      }
      if(!res.ok){
        setStatus(I18N.fail,'err');
        return;
      }
      clearPad();
      setStatus(I18N.resignOk,'ok');
    }catch(e){
      showExpired();
    }finally{
      if(!expired)resignBtn.disabled=false;
    }
  });
  document.getElementById('submitBtn').addEventListener('click',async function(){
    if(expired){showExpired();return;}
    if(submitted){setStatus(I18N.already,'err big');return;}
    var payload=[];
    for(var i=0;i<strokes.length;i++){
      if(strokes[i]&&strokes[i].length>=2)payload.push({points:strokes[i]});
    }
    if(!payload.length){setStatus(I18N.needInk,'err');return;}
    setStatus(I18N.wait,'');
    if(submitBtn)submitBtn.disabled=true;
    try{
      const res=await fetch(location.href,{
        method:'POST',
        headers:{'Content-Type':'application/json'},
        body:JSON.stringify({clientId:clientId(),strokes:payload})
      });
      if(res.status===410||res.status===404){
        showExpired();
        setStatus(I18N.expired,'err');
        return;
      }
      if(res.status===409){
        setSubmitted(true);
        setStatus(I18N.already,'err big');
        return;
      }
      if(!res.ok){
        setStatus(I18N.fail,'err');
        return;
      }
      setSubmitted(true);
      setStatus(I18N.success,'ok big');
      updateHint();
    }catch(e){
      showExpired();
    }finally{
      if(!expired&&!submitted&&submitBtn)submitBtn.disabled=false;
    }
  });
})();
</script>
</body>
</html>"
            .Replace("__LANG__", js, StringComparison.Ordinal)
            .Replace("__DIR__", Localizer.HtmlDir, StringComparison.Ordinal)
            .Replace("__TITLE__", System.Net.WebUtility.HtmlEncode(Localizer.GetString("sign.title")), StringComparison.Ordinal)
            .Replace("__RESIGN__", System.Net.WebUtility.HtmlEncode(Localizer.GetString("sign.mobile.resign")), StringComparison.Ordinal)
            .Replace("__SUBMIT__", System.Net.WebUtility.HtmlEncode(Localizer.GetString("sign.mobile.submit")), StringComparison.Ordinal)
            .Replace("__EXPIRED__", System.Net.WebUtility.HtmlEncode(Localizer.GetString("sign.mobile.expired")), StringComparison.Ordinal)
            .Replace("__HINT__", System.Net.WebUtility.HtmlEncode(Localizer.GetString("sign.mobile.hint")), StringComparison.Ordinal)
            .Replace("__JS_NEED_INK__", ToJsString(Localizer.GetString("sign.mobile.need_ink")), StringComparison.Ordinal)
            .Replace("__JS_WAIT__", ToJsString(Localizer.GetString("sign.mobile.wait")), StringComparison.Ordinal)
            .Replace("__JS_SUCCESS__", ToJsString(Localizer.GetString("sign.mobile.success")), StringComparison.Ordinal)
            .Replace("__JS_ALREADY__", ToJsString(Localizer.GetString("sign.mobile.already")), StringComparison.Ordinal)
            .Replace("__JS_RESIGN_OK__", ToJsString(Localizer.GetString("sign.mobile.resign_ok")), StringComparison.Ordinal)
            .Replace("__JS_FAIL__", ToJsString(Localizer.GetString("sign.mobile.fail")), StringComparison.Ordinal)
            .Replace("__JS_EXPIRED__", ToJsString(Localizer.GetString("sign.mobile.expired")), StringComparison.Ordinal);
    }

    /// <summary>
    /// JsonSerializer produces a quoted, escaped string literal, and its default encoder also
    /// escapes HTML-sensitive characters such as &lt; and &gt;, so the text cannot close the script
    /// element; null becomes "".
    /// </summary>
    private static string ToJsString(string value) =>
        System.Text.Json.JsonSerializer.Serialize(value ?? "");

    private static string ExtractRequestPath(string rawTarget)
    {
        var t = rawTarget;
        if (t.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
            t.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
        {
            if (Uri.TryCreate(t, UriKind.Absolute, out var u))
                t = u.AbsolutePath;
        }
        int q = t.IndexOf('?');
        if (q >= 0)
            t = t[..q];
        if (t.Length == 0)
            t = "/";
        return t;
    }

    /// <summary>
    /// Reads one byte at a time so nothing past the line end is consumed; the body stays in the
    /// stream for ReadExactAsync. Each byte is cast straight to char, CR is skipped and LF ends the
    /// line. A line longer than 2048 characters is cut, and the rest is read as the next line.
    /// Returns null for an empty line or immediate end of stream.
    /// </summary>
    private static async Task<string?> ReadHttpRequestLineAsync(NetworkStream stream, CancellationToken ct)
    {
        var sb = new StringBuilder(128);
        var buf = new byte[1];
        while (sb.Length < 2048)
        {
            var n = await stream.ReadAsync(buf.AsMemory(0, 1), ct).ConfigureAwait(false);
            if (n <= 0)
                break;
            char c = (char)buf[0];
            if (c == '\n')
                break;
            if (c == '\r')
                continue;
            sb.Append(c);
        }
        return sb.Length == 0 ? null : sb.ToString();
    }

    /// <summary>
    /// Stops at the blank line ending the headers, or at end of stream, since both come back as
    /// null. Lines with no colon, or a colon first, are skipped. Names are case-insensitive, and a
    /// repeated header keeps its last value.
    /// </summary>
    private static async Task<Dictionary<string, string>> ReadHeadersAsync(NetworkStream stream, CancellationToken ct)
    {
        var headers = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        while (true)
        {
            var line = await ReadHttpRequestLineAsync(stream, ct).ConfigureAwait(false);
            if (line == null || line.Length == 0)
                break;
            int colon = line.IndexOf(':');
            if (colon <= 0) continue;
            var name = line[..colon].Trim();
            var value = line[(colon + 1)..].Trim();
            if (name.Length > 0) headers[name] = value;
        }
        return headers;
    }

    private static string? GetHeader(Dictionary<string, string> headers, string name)
        => headers.TryGetValue(name, out var v) ? v : null;

    /// <summary>
    /// False for a missing header, non-numeric text or a value outside int range; negative values
    /// are also refused.
    /// </summary>
    private static bool TryGetContentLength(Dictionary<string, string> headers, out int length)
    {
        length = 0;
        var s = GetHeader(headers, "Content-Length");
        if (string.IsNullOrEmpty(s)) return false;
        return int.TryParse(s, out length) && length >= 0;
    }

    /// <summary>
    /// Loops because one ReadAsync may return fewer bytes than asked. If the stream ends early it
    /// returns only what arrived, or an empty array, and the caller compares the length.
    /// </summary>
    private static async Task<byte[]> ReadExactAsync(NetworkStream stream, int length, CancellationToken ct)
    {
        var buffer = new byte[length];
        int offset = 0;
        while (offset < length)
        {
            var n = await stream.ReadAsync(buffer.AsMemory(offset, length - offset), ct).ConfigureAwait(false);
            if (n <= 0) break;
            offset += n;
        }
        if (offset == length) return buffer;
        if (offset == 0) return Array.Empty<byte>();
        var copy = new byte[offset];
        Buffer.BlockCopy(buffer, 0, copy, 0, offset);
        return copy;
    }

    /// <summary>
    /// Writes a complete HTTP/1.0 response with a Content-Length taken from the body bytes and
    /// Connection: close. Status and reason go through ASCII encoding, so they must be ASCII.
    /// </summary>
    private static async Task WriteSimpleResponseAsync(
        NetworkStream stream, int status, string reason, string contentType, byte[] body, CancellationToken ct)
    {
        var headBytes = Encoding.ASCII.GetBytes(
            "HTTP/1.0 " + status + " " + reason + "\r\n" +
            "Content-Type: " + contentType + "\r\n" +
            "Content-Length: " + body.Length + "\r\n" +
            "Connection: close\r\n\r\n");
        await stream.WriteAsync(headBytes, ct).ConfigureAwait(false);
        await stream.WriteAsync(body, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Content-Length is always the full page size, even for HEAD when the body is not written.
    /// no-store keeps the page from being cached.
    /// </summary>
    private static async Task WriteHtmlResponseAsync(
        NetworkStream stream, byte[] html, bool writeBody, CancellationToken ct)
    {
        var headBytes = Encoding.ASCII.GetBytes(
            "HTTP/1.0 200 OK\r\nContent-Type: text/html; charset=utf-8\r\nContent-Length: " + html.Length +
            "\r\nCache-Control: no-store\r\nConnection: close\r\n\r\n");
        await stream.WriteAsync(headBytes, ct).ConfigureAwait(false);
        if (writeBody)
            await stream.WriteAsync(html, ct).ConfigureAwait(false);
        await stream.FlushAsync(ct).ConfigureAwait(false);
    }
}
