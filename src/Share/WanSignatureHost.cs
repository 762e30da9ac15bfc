using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text;
using System.Text.Json;

namespace CalmeFen.Share;

/// <summary>
/// Signatures from phones through the cloud share service, for when the phones are not on the
/// board's LAN. Start creates a sign session (POST sign-sessions), writes the same signing page the
/// LAN host serves to sign-sessions/{id}/page, and reads the phones' posts to that page in order
/// (GET sign-sessions/{id}/posts), each handed on as a <see cref="SignatureInkRequest"/>. A session
/// that the service no longer knows (expired or ended elsewhere) raises SessionEnded.
/// </summary>
internal sealed class WanSignatureHost : ISignatureInkHost
{
    private static readonly TimeSpan PollInterval = TimeSpan.FromMilliseconds(500);
    private static readonly JsonSerializerOptions JsonOpts = new() { PropertyNameCaseInsensitive = true };

    private HttpClient? _http;
    private CancellationTokenSource? _cts;
    private string? _sessionId;
    private string? _hostSecret;
    private DateTime _expiresUtc;

    public string SignUrl { get; private set; } = string.Empty;

    public bool IsSessionActive => _cts != null && Remaining > TimeSpan.Zero;

    public TimeSpan Remaining
    {
        get
        {
            var left = _expiresUtc - DateTime.UtcNow;
            return _cts != null && left > TimeSpan.Zero ? left : TimeSpan.Zero;
        }
    }

    public event Action<SignatureInkRequest>? SignatureRequestReceived;

    /// <summary>The service stopped knowing the session (raised on a pool thread).</summary>
    internal event Action? SessionEnded;

    /// <summary>Creates the session on the service at baseUrl and returns the signing page's URL.</summary>
    internal async Task<string> StartAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        Stop();
        var root = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (root.Length == 0)
            throw new ArgumentException("The service address is empty.", nameof(baseUrl));

        var http = new HttpClient { BaseAddress = new Uri(root + "/", UriKind.Absolute), Timeout = TimeSpan.FromSeconds(20) };
        try
        {
            using var resp = await http.PostAsync("sign-sessions", content: null, cancellationToken).ConfigureAwait(false);
            if (!resp.IsSuccessStatusCode)
                throw new IOException($"sign-sessions: HTTP {(int)resp.StatusCode}");
            var dto = await resp.Content.ReadFromJsonAsync<SessionDto>(JsonOpts, cancellationToken).ConfigureAwait(false);
            if (string.IsNullOrEmpty(dto?.SessionId) || string.IsNullOrEmpty(dto.HostSecret) || string.IsNullOrEmpty(dto.SignUrl))
                throw new IOException("sign-sessions: the answer lacks sessionId, hostSecret or signUrl.");

            if (!await CloudPage.TryPutAsync(http, $"sign-sessions/{Uri.EscapeDataString(dto.SessionId)}/page",
                    dto.HostSecret, LanSignatureHost.BuildSignHtml(), cancellationToken).ConfigureAwait(false))
                throw new IOException("sign-sessions: the signing page was not accepted.");

            _http = http;
            _sessionId = dto.SessionId;
            _hostSecret = dto.HostSecret;
            _expiresUtc = DateTime.UtcNow.AddSeconds(dto.ExpiresInSeconds > 0 ? dto.ExpiresInSeconds : 1800);
            SignUrl = dto.SignUrl;
            _cts = new CancellationTokenSource();
            var ct = _cts.Token;
            _ = Task.Run(() => PollLoopAsync(http, dto.SessionId, dto.HostSecret, ct), CancellationToken.None);
            return SignUrl;
        }
        catch
        {
            http.Dispose();
            throw;
        }
    }

    /// <summary>Ends the session on the service (best effort) and stops reading posts.</summary>
    public void Stop()
    {
        var cts = _cts;
        var http = _http;
        var id = _sessionId;
        var secret = _hostSecret;
        _cts = null;
        _http = null;
        _sessionId = null;
        _hostSecret = null;
        SignUrl = string.Empty;
        if (cts == null)
            return;
        cts.Cancel();
        cts.Dispose();
        _ = Task.Run(async () =>
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Delete, $"sign-sessions/{Uri.EscapeDataString(id!)}");
                req.Headers.TryAddWithoutValidation("X-Host-Secret", secret);
                using var _ = await http!.SendAsync(req).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
            {
            }
            finally
            {
                http!.Dispose();
            }
        });
    }

    public void Dispose() => Stop();

    private async Task PollLoopAsync(HttpClient http, string sessionId, string hostSecret, CancellationToken ct)
    {
        var next = 0;
        while (!ct.IsCancellationRequested)
        {
            try
            {
                using var req = new HttpRequestMessage(HttpMethod.Get, $"sign-sessions/{Uri.EscapeDataString(sessionId)}/posts?after={next}");
                req.Headers.TryAddWithoutValidation("X-Host-Secret", hostSecret);
                using var resp = await http.SendAsync(req, ct).ConfigureAwait(false);
                if (resp.StatusCode is HttpStatusCode.NotFound or HttpStatusCode.Gone)
                {
                    if (!ct.IsCancellationRequested)
                        SessionEnded?.Invoke();
                    return;
                }
                if (resp.IsSuccessStatusCode)
                {
                    var page = await resp.Content.ReadFromJsonAsync<PostsDto>(JsonOpts, ct).ConfigureAwait(false);
                    foreach (var json in page?.Posts ?? [])
                    {
                        // The same checks as a post to the LAN host: a bad post is skipped.
                        if (LanSignatureHost.TryParseSignatureRequest(Encoding.UTF8.GetBytes(json), out var request) && request != null)
                            SignatureRequestReceived?.Invoke(request);
                    }
                    if (page != null)
                        next = page.Next;
                }
            }
            catch (OperationCanceledException) when (ct.IsCancellationRequested)
            {
                return;
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
            {
                // The service is unreachable for now; the next round tries again.
            }

            try
            {
                await Task.Delay(PollInterval, ct).ConfigureAwait(false);
            }
            catch (OperationCanceledException)
            {
                return;
            }
        }
    }

    private sealed class SessionDto
    {
        public string? SessionId { get; set; }
        public string? HostSecret { get; set; }
        public string? SignUrl { get; set; }
        public int ExpiresInSeconds { get; set; }
    }

    private sealed class PostsDto
    {
        public int Next { get; set; }
        public List<string>? Posts { get; set; }
    }
}
