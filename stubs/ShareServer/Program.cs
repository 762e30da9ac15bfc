// Stand-in for the cloud share service that CalmeFen reaches through ShareServiceConfig.BaseUrl
// (the CloudShareBaseUrl setting). It serves only what the program calls: the live-sessions routes
// and the /hubs/stroke SignalR hub of WanStrokeSignalHost, POST /share of ShareFlowCoordinator (the
// uploaded PDF is kept in memory and served back at the URL it answers), and POST /transcript of
// WebShareTranscriptClient, whose answer is computed from the request (no AI behind it), and the
// /sign-sessions routes of WanSignatureHost (SignSessions.cs).
// It listens on 127.0.0.1 only. Run: dotnet run --project stubs/ShareServer -- [port]
using System.Collections.Concurrent;
using System.Text;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.SignalR;

namespace ShareServer;

public static class ShareServerApp
{
    public static void Main(string[] args)
    {
        var port = args.Length > 0 && int.TryParse(args[0], out var p) ? p : 5000;
        var app = Start(port);
        Console.WriteLine("ShareServer listening on " + app.BaseUrl());
        app.WaitForShutdown();
    }

    /// <summary>Starts the server on 127.0.0.1:<paramref name="port"/> (0 picks a free port).</summary>
    public static WebApplication Start(int port = 0)
    {
        var builder = WebApplication.CreateSlimBuilder();
        builder.WebHost.UseUrls("http://127.0.0.1:" + port);
        builder.Logging.ClearProviders();
        builder.Services.AddSingleton<LiveSessionStore>();
        builder.Services.AddSingleton<ConcurrentDictionary<string, SharedFile>>();
        builder.Services.AddSignalR(o => o.MaximumReceiveMessageSize = 32 * 1024 * 1024);
        var app = builder.Build();
        app.UseWebSockets();
        MapLiveSessions(app);
        SignSessions.Map(app);
        app.MapHub<StrokeHub>("/hubs/stroke");
        app.MapPost("/transcript", Transcribe).DisableAntiforgery();
        app.MapPost("/share", UploadShare).DisableAntiforgery();
        app.MapGet("/share/{id}/{name}", (string id, ConcurrentDictionary<string, SharedFile> files) =>
            files.TryGetValue(id, out var f) ? Results.File(f.Bytes, f.ContentType, f.Name) : Results.NotFound());
        app.Start();
        return app;
    }

    /// <summary>The address the server actually listens on, without a trailing slash.</summary>
    public static string BaseUrl(this WebApplication app) =>
        app.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!
            .Addresses.First().TrimEnd('/');

    private static void MapLiveSessions(WebApplication app)
    {
        app.MapPost("/live-sessions", (HttpRequest req, LiveSessionStore store) =>
        {
            var s = store.Create();
            var viewerUrl = $"{req.Scheme}://{req.Host}/live-sessions/{s.Id}/page?session={s.Id}";
            return Results.Json(new { sessionId = s.Id, hostSecret = s.HostSecret, viewerUrl });
        });

        app.MapPut("/live-sessions/{id}/page", async (string id, HttpRequest req, LiveSessionStore store) =>
        {
            if (!store.Sessions.TryGetValue(id, out var s)) return Results.NotFound();
            if (!s.IsHost(req.Headers["X-Host-Secret"])) return Results.StatusCode(403);
            using var reader = new StreamReader(req.Body, Encoding.UTF8);
            s.PageHtml = await reader.ReadToEndAsync();
            return Results.NoContent();
        });

        app.MapGet("/live-sessions/{id}/page", (string id, LiveSessionStore store) =>
            store.Sessions.TryGetValue(id, out var s) && s.PageHtml is not null
                ? Results.Content(s.PageHtml, "text/html; charset=utf-8")
                : Results.NotFound());

        app.MapDelete("/live-sessions/{id}", async (string id, HttpRequest req, LiveSessionStore store,
            IHubContext<StrokeHub> hub) =>
        {
            if (!store.Sessions.TryGetValue(id, out var s)) return Results.NotFound();
            if (!s.IsHost(req.Headers["X-Host-Secret"])) return Results.StatusCode(403);
            await store.EndAsync(s, hub.Clients);
            return Results.NoContent();
        });
    }

    /// <summary>Keeps the posted "file" and answers {"url"} where it can be downloaded.</summary>
    private static async Task<IResult> UploadShare(HttpRequest req, ConcurrentDictionary<string, SharedFile> files)
    {
        if (!req.HasFormContentType)
            return Results.Json(new { error = "multipart form expected" }, statusCode: 400);
        var form = await req.ReadFormAsync();
        var file = form.Files["file"];
        if (file is null || file.Length == 0)
            return Results.Json(new { error = "file is required" }, statusCode: 400);
        using var ms = new MemoryStream();
        await file.CopyToAsync(ms);
        var name = Path.GetFileName(file.FileName);
        if (name.Length == 0) name = "board.pdf";
        var id = Guid.NewGuid().ToString("N")[..12];
        files[id] = new SharedFile(name, file.ContentType ?? "application/octet-stream", ms.ToArray());
        var url = $"{req.Scheme}://{req.Host}/share/{id}/{Uri.EscapeDataString(name)}";
        return Results.Json(new { url });
    }

    /// <summary>
    /// Answers with a plain description of the posted page image (its PNG size) and the prompt, in
    /// the {"text"} / {"error"} shape the client reads.
    /// </summary>
    private static async Task<IResult> Transcribe(HttpRequest req)
    {
        if (!req.HasFormContentType)
            return Results.Json(new { error = "multipart form expected" }, statusCode: 400);
        var form = await req.ReadFormAsync();
        var image = form.Files["image"];
        if (image is null || image.Length == 0)
            return Results.Json(new { error = "image is required" }, statusCode: 400);
        using var ms = new MemoryStream();
        await image.CopyToAsync(ms);
        var png = ms.ToArray();
        // PNG: 8-byte signature, then the IHDR chunk whose data starts with big-endian width, height.
        if (png.Length < 24 || png[1] != 'P' || png[2] != 'N' || png[3] != 'G')
            return Results.Json(new { error = "image must be a PNG" }, statusCode: 415);
        int width = (png[16] << 24) | (png[17] << 16) | (png[18] << 8) | png[19];
        int height = (png[20] << 24) | (png[21] << 16) | (png[22] << 8) | png[23];
        var prompt = form["prompt"].ToString().Trim();
        var text = $"Page image {width}x{height} px, {png.Length} bytes.";
        if (prompt.Length > 0)
            text += " Prompt: " + prompt;
        return Results.Json(new { text });
    }
}

public sealed record SharedFile(string Name, string ContentType, byte[] Bytes);

/// <summary>One live share: its host secret, the viewer page the host wrote, and who is connected.</summary>
public sealed class LiveSession(string id, string hostSecret)
{
    public string Id { get; } = id;
    public string HostSecret { get; } = hostSecret;
    public string? PageHtml { get; set; }
    public DateTime LastHeartbeatUtc { get; set; } = DateTime.UtcNow;
    public ConcurrentDictionary<string, byte> Viewers { get; } = new();

    public string HostGroup => "host:" + Id;
    public string ViewerGroup => "view:" + Id;

    public bool IsHost(string? secret) => string.Equals(secret, HostSecret, StringComparison.Ordinal);
}

public sealed class LiveSessionStore
{
    public ConcurrentDictionary<string, LiveSession> Sessions { get; } = new(StringComparer.Ordinal);

    public LiveSession Create()
    {
        var s = new LiveSession(Guid.NewGuid().ToString("N")[..12], Guid.NewGuid().ToString("N"));
        Sessions[s.Id] = s;
        return s;
    }

    public async Task EndAsync(LiveSession s, IHubClients<IClientProxy> clients)
    {
        if (!Sessions.TryRemove(s.Id, out _)) return;
        await clients.Group(s.ViewerGroup).SendAsync("sessionEnded");
    }

    public Task SendViewerCountAsync(LiveSession s, IHubClients<IClientProxy> clients) =>
        clients.Group(s.HostGroup).SendAsync("viewerCount", s.Viewers.Count);
}

/// <summary>
/// Host calls: JoinHost, HostHeartbeat, PublishToViewers, EndSession (each with id and secret).
/// Viewer call: JoinViewer(id). Viewers get "stroke" (the host's JSON) and "sessionEnded"; hosts
/// get "viewerCount".
/// </summary>
public sealed class StrokeHub(LiveSessionStore store) : Hub
{
    private LiveSession HostSession(string sessionId, string hostSecret)
    {
        if (!store.Sessions.TryGetValue(sessionId, out var s))
            throw new HubException("unknown session");
        if (!s.IsHost(hostSecret))
            throw new HubException("forbidden");
        return s;
    }

    public async Task JoinHost(string sessionId, string hostSecret)
    {
        var s = HostSession(sessionId, hostSecret);
        await Groups.AddToGroupAsync(Context.ConnectionId, s.HostGroup);
        await Clients.Caller.SendAsync("viewerCount", s.Viewers.Count);
    }

    public void HostHeartbeat(string sessionId, string hostSecret) =>
        HostSession(sessionId, hostSecret).LastHeartbeatUtc = DateTime.UtcNow;

    public Task PublishToViewers(string sessionId, string hostSecret, string json) =>
        Clients.Group(HostSession(sessionId, hostSecret).ViewerGroup).SendAsync("stroke", json);

    public Task EndSession(string sessionId, string hostSecret) =>
        store.EndAsync(HostSession(sessionId, hostSecret), Clients);

    public async Task<bool> JoinViewer(string sessionId)
    {
        if (!store.Sessions.TryGetValue(sessionId, out var s)) return false;
        await Groups.AddToGroupAsync(Context.ConnectionId, s.ViewerGroup);
        Context.Items["session"] = s;
        s.Viewers[Context.ConnectionId] = 0;
        await store.SendViewerCountAsync(s, Clients);
        return true;
    }

    public override async Task OnDisconnectedAsync(Exception? exception)
    {
        if (Context.Items.TryGetValue("session", out var o) && o is LiveSession s
            && s.Viewers.TryRemove(Context.ConnectionId, out _))
            await store.SendViewerCountAsync(s, Clients);
        await base.OnDisconnectedAsync(exception);
    }
}
