/*
 * Hosts a live stroke-sharing session through a public server. StartAsync first tears down any
 * previous session. It then POSTs to create a cloud session, uploads the viewer page with the host
 * secret and picks the viewer URL. Finally it opens a SignalR connection, joins as host and starts
 * a 5-second heartbeat loop. The heartbeat, join, publish and end calls each copy the session id
 * and secret into locals first and return early when these are missing. Strokes only reach viewers
 * while the hub is connected. DisposeAsync stops the heartbeat before ending the session, then
 * disposes the hub and HttpClient and clears all state.
 */
using System.IO;
using System.Net.Http;
using System.Text.Json;
using Microsoft.AspNetCore.SignalR.Client;

namespace CalmeFen.Share;

/// <summary>
/// 跨公网笔迹共享 Hub 宿主。
/// 创建云端会话并将观看页 HTML 写入 <c>live-sessions/{id}/page</c>。写入失败时，回退到服务端返回的观看地址或 <c>live.html?session=</c>。
/// 笔迹经 SignalR Hub（<c>hubs/stroke</c>）投递给观看端，并定期发送主机心跳。
/// </summary>
internal sealed class WanStrokeSignalHost : ILiveStrokeHost, IAsyncDisposable
{
    /// <summary>
    /// Case-insensitive matching lets camelCase JSON such as sessionId fill the PascalCase DTO
    /// properties.
    /// </summary>
    private static readonly JsonSerializerOptions s_jsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
    };

    private string? _sessionId;
    private string? _hostSecret;
    private HttpClient? _http;
    private HubConnection? _hub;
    private CancellationTokenSource? _heartbeatCts;
    private Task? _heartbeatTask;

    public string? ViewerUrl { get; private set; }

    public int ViewerCount { get; private set; }

    public event Action<int>? ViewerCountChanged;

    /// <summary>
    /// SignalR 连接对象是否已创建（含断线自动重连中）。
    /// </summary>
    public bool IsActive => _hub != null;

    /// <summary>
    /// SignalR Hub 连接是否处于已连接状态（WebSocket 已握手）。
    /// 用于宿主端恢复已有会话后立即确认连接健康，无需等待 ViewerCount 事件。
    /// </summary>
    public bool IsConnected => _hub?.State == HubConnectionState.Connected;

    public async Task StartAsync(string baseUrl, CancellationToken cancellationToken = default)
    {
        // Resetting first ends any earlier session on this instance and releases its hub, timer
        // and HttpClient; it also clears ViewerCountChanged, so handlers must be attached after
        // StartAsync returns.
        await DisposeAsync().ConfigureAwait(false);

        var root = (baseUrl ?? string.Empty).Trim().TrimEnd('/');
        if (root.Length == 0)
        {
            throw new ArgumentException("服务根地址不能为空。", nameof(baseUrl));
        }

        // The trailing "/" on BaseAddress makes relative paths like "live-sessions" append to the
        // root instead of replacing its last path segment.
        _http = new HttpClient
        {
            BaseAddress = new Uri(root + "/", UriKind.Absolute),
            Timeout = TimeSpan.FromSeconds(20),
        };

        using var resp = await _http.PostAsync("live-sessions", content: null, cancellationToken)
            .ConfigureAwait(false);
        if (!resp.IsSuccessStatusCode)
        {
            var body = await resp.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
            // Error bodies are cut to 400 characters plus "..." to keep the exception message
            // bounded.
            if (body.Length > 400)
            {
                body = body[..400] + "...";
            }

            throw new IOException($"创建会话失败 HTTP {(int)resp.StatusCode}：{body}");
        }

        await using var stream = await resp.Content.ReadAsStreamAsync(cancellationToken).ConfigureAwait(false);
        var dto = await JsonSerializer.DeserializeAsync<WanSessionDto>(stream, s_jsonOptions, cancellationToken)
            .ConfigureAwait(false);
        // Both the id and the secret are required; the viewer URL from the server is optional.
        if (string.IsNullOrEmpty(dto?.SessionId) || string.IsNullOrEmpty(dto.HostSecret))
        {
            throw new IOException("创建会话返回数据无效（缺少 sessionId 或 hostSecret）。");
        }

        _sessionId = dto.SessionId;
        _hostSecret = dto.HostSecret;

        var fallbackViewerUrl = string.IsNullOrEmpty(dto.ViewerUrl)
            ? $"{root}/live.html?session={Uri.EscapeDataString(_sessionId)}"
            : dto.ViewerUrl;

        var printableHtml = CloudPage.LiveHtml();
        var livePageTarget = $"live-sessions/{_sessionId}/page";

        // If the page upload succeeds, viewers are sent to the uploaded page; otherwise the
        // fallback URL computed above is used.
        var pagePushed = await CloudPage.TryPutAsync(
            _http,
            livePageTarget,
            _hostSecret,
            printableHtml,
            cancellationToken).ConfigureAwait(false);
        var escapedSessionId = Uri.EscapeDataString(_sessionId);
        ViewerUrl = pagePushed
            ? $"{root}/live-sessions/{escapedSessionId}/page?session={escapedSessionId}"
            : fallbackViewerUrl;

        var hubUrl = $"{root}/hubs/stroke";
        try
        {
            // Buffers allow messages up to 32 MiB. Automatic reconnect retries immediately, then
            // after 2 s and 5 s, and after that the connection gives up and closes.
            _hub = new HubConnectionBuilder()
                .WithUrl(hubUrl, options =>
                {
                    options.ApplicationMaxBufferSize = 32 * 1024 * 1024;
                    options.TransportMaxBufferSize = 32 * 1024 * 1024;
                })
                .WithAutomaticReconnect(new[]
                {
                    TimeSpan.Zero,
                    TimeSpan.FromSeconds(2),
                    TimeSpan.FromSeconds(5),
                })
                .Build();

            // Handlers are registered before StartAsync so the first viewerCount message and the
            // first reconnect are not missed.
            _hub.On<int>("viewerCount", OnViewerCount);
            // After each automatic reconnect, the host joins again.
            _hub.Reconnected += OnReconnectedAsync;

            await _hub.StartAsync(cancellationToken).ConfigureAwait(false);
            // TryJoinHostAsync swallows its own errors, so StartAsync can complete even if joining
            // as host failed.
            await TryJoinHostAsync(cancellationToken).ConfigureAwait(false);
            await StartHeartbeatAsync().ConfigureAwait(false);
        }
        catch
        {
            // On failure the session that was just created is ended before the exception is
            // rethrown.
            await StopHeartbeatAsync().ConfigureAwait(false);
            await TryEndSessionAsync().ConfigureAwait(false);
            throw;
        }
    }

    /// <summary>
    /// 启动主机侧心跳任务（每 5s 调用 Cloud Hub <c>HostHeartbeat</c>），保持云端会话活跃。
    /// </summary>
    private async Task StartHeartbeatAsync()
    {
        // Stopping first guarantees at most one heartbeat loop per instance.
        await StopHeartbeatAsync().ConfigureAwait(false);
        _heartbeatCts = new CancellationTokenSource();
        // The loop is not awaited; it runs in the background until the token is cancelled.
        _heartbeatTask = RunHeartbeatLoopAsync(_heartbeatCts.Token);
    }

    /// <summary>
    /// 停止并释放心跳任务（取消令牌 + 等待任务结束）；下次 Start 时重建。
    /// </summary>
    private async Task StopHeartbeatAsync()
    {
        // Fields are taken and cleared before any await, so an overlapping call sees nulls and has
        // nothing to stop.
        var cts = _heartbeatCts;
        var task = _heartbeatTask;
        _heartbeatCts = null;
        _heartbeatTask = null;
        if (cts != null)
        {
            try
            {
                cts.Cancel();
            }
            catch
            {
                // 已 Cancel / 已 Dispose
            }
        }

        if (task != null)
        {
            try
            {
                await task.ConfigureAwait(false);
            }
            catch
            {
                // 取消或句柄错误，主流程不关心
            }
        }

        // The source is disposed only after the loop has ended, so the loop never waits on a
        // disposed token.
        cts?.Dispose();
    }

    private async Task RunHeartbeatLoopAsync(CancellationToken cancellationToken)
    {
        try
        {
            // PeriodicTimer first ticks after 5 s, so the first heartbeat comes 5 s after start,
            // not immediately.
            using var timer = new PeriodicTimer(TimeSpan.FromSeconds(5));
            while (await timer.WaitForNextTickAsync(cancellationToken).ConfigureAwait(false))
            {
                var hub = _hub;
                var sid = _sessionId;
                var hostSecret = _hostSecret;
                // Ticks are skipped while reconnecting or after shutdown cleared the fields, but
                // the loop keeps running.
                if (hub is null || sid is null || hostSecret is null || hub.State != HubConnectionState.Connected)
                {
                    continue;
                }

                try
                {
                    await hub.InvokeAsync("HostHeartbeat", sid, hostSecret, cancellationToken).ConfigureAwait(false);
                }
                catch (OperationCanceledException)
                {
                    // Cancellation during a heartbeat call ends the loop, the same as cancellation
                    // between ticks.
                    return;
                }
#pragma warning disable CA1031 // 心跳失败不影响主流程；下一轮再试
                catch
                {
                    // 静默吞掉临时 Hub 错误；自动重连成功后下一轮继续
                }
#pragma warning restore CA1031
            }
        }
        catch (OperationCanceledException)
        {
            // 主动停止：正常退出
        }
        catch (ObjectDisposedException)
        {
            // CancellationToken / Hub 已 Dispose：竞态期间的预期异常
        }
    }

    private void OnViewerCount(int count)
    {
        // Negative counts are clamped, for example -1 becomes 0, before subscribers are notified.
        ViewerCount = count < 0 ? 0 : count;
        ViewerCountChanged?.Invoke(ViewerCount);
    }

    /// <summary>
    /// The new connection id is ignored; only the host join is repeated.
    /// </summary>
    private async Task OnReconnectedAsync(string? _)
    {
        await TryJoinHostAsync().ConfigureAwait(false);
    }

    private async Task TryJoinHostAsync(CancellationToken cancellationToken = default)
    {
        var hub = _hub;
        var sid = _sessionId;
        var hostSecret = _hostSecret;
        if (hub is null || sid is null || hostSecret is null)
        {
            return;
        }

        try
        {
            // When called from the reconnect handler, no cancellation token is passed.
            await hub.InvokeAsync("JoinHost", sid, hostSecret, cancellationToken).ConfigureAwait(false);
        }
#pragma warning disable CA1031 // 发送失败不影响主流程
        catch
        {
            // 单次发送失败不影响主流程；链路恢复后下一次继续
        }
    }

    /// <summary>
    /// Messages are dropped, not queued, when empty, before start, after dispose, or while the hub
    /// is not connected, so strokes drawn during a reconnect never reach viewers.
    /// </summary>
    public async Task TryPublishJsonAsync(string json, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrEmpty(json))
        {
            return;
        }

        var hub = _hub;
        var sid = _sessionId;
        var hostSecret = _hostSecret;
        if (hub is null || sid is null || hostSecret is null)
        {
            return;
        }

        if (hub.State != HubConnectionState.Connected)
        {
            return;
        }

        try
        {
            await hub.InvokeAsync("PublishToViewers", sid, hostSecret, json, cancellationToken).ConfigureAwait(false);
        }
#pragma warning disable CA1031 // 发送失败不影响主流程
        catch
        {
            // 单次发送失败不影响主流程；链路恢复后下一次继续
        }
    }

    /// <summary>
    /// A second call finds every field null and only resets the public properties.
    /// </summary>
    public async ValueTask DisposeAsync()
    {
        // 退出会控：先释放心跳任务（避免主机反复发心跳续期马上要被结束的会话），再结束并断开 Hub。
        await StopHeartbeatAsync().ConfigureAwait(false);
        await TryEndSessionAsync().ConfigureAwait(false);

        if (_hub is not null)
        {
            // The handler is removed before disposal so a reconnect during shutdown does not send
            // JoinHost.
            _hub.Reconnected -= OnReconnectedAsync;
            try
            {
                await _hub.DisposeAsync().ConfigureAwait(false);
            }
#pragma warning disable CA1031 // 断开时忽略错误，避免残留 UI
            catch
            {
                // 忽略 Hub 断开错误
            }
#pragma warning restore CA1031
            _hub = null;
        }

        _http?.Dispose();
        _http = null;

        _sessionId = null;
        _hostSecret = null;
        ViewerUrl = null;
        ViewerCount = 0;
        // Subscribers are dropped so they stop receiving counts from a disposed host.
        ViewerCountChanged = null;
    }

    /// <summary>
    /// Ends the session over the hub when connected, or else through an HTTP DELETE carrying the
    /// secret in X-Host-Secret; failures on either path are swallowed.
    /// </summary>
    private async Task TryEndSessionAsync()
    {
        var hub = _hub;
        var http = _http;
        var sid = _sessionId;
        var secret = _hostSecret;
        if (sid is null || secret is null)
        {
            return;
        }

        var ended = false;
        if (hub is { State: HubConnectionState.Connected })
        {
            try
            {
                await hub.InvokeAsync("EndSession", sid, secret).ConfigureAwait(false);
                ended = true;
            }
#pragma warning disable CA1031 // 结束会话失败不影响退出
            catch
            {
                // 结束会话通知失败不影响退出
            }
        }

        // A successful hub EndSession skips the HTTP request; without an HttpClient there is no
        // fallback.
        if (ended || http is null)
        {
            return;
        }

        try
        {
            using var req = new HttpRequestMessage(HttpMethod.Delete, $"live-sessions/{sid}");
            req.Headers.TryAddWithoutValidation("X-Host-Secret", secret);
            using var endResp = await http.SendAsync(req).ConfigureAwait(false);
        }
#pragma warning restore CA1031
        catch
        {
            // 结束会话失败不影响退出
        }
    }

    /// <summary>
    /// Shape of the create-session response; only SessionId and HostSecret are required by
    /// StartAsync.
    /// </summary>
    private sealed class WanSessionDto
    {
        public string? SessionId { get; set; }

        public string? HostSecret { get; set; }

        public string? ViewerUrl { get; set; }
    }
}
