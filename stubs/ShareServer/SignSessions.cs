// Stand-in for the cloud share service's signature sessions, used by the meeting's WanSignatureHost:
// the host creates a session and writes the signing page; phones open the page and post their
// signature JSON to it; the host reads the posts in order; the host ends the session. Same rules as
// the LAN signing host: a client that has signed gets 409 until it revokes. Sessions live 30 minutes.
using System.Collections.Concurrent;
using System.Text;
using System.Text.Json;

namespace ShareServer;

public sealed class SignSession(string id, string hostSecret)
{
    public string Id { get; } = id;
    public string HostSecret { get; } = hostSecret;
    public DateTime ExpiresUtc { get; } = DateTime.UtcNow.AddMinutes(30);
    public string? PageHtml { get; set; }
    public List<string> Posts { get; } = new();
    public HashSet<string> Signed { get; } = new(StringComparer.Ordinal);

    public bool IsHost(string? secret) => string.Equals(secret, HostSecret, StringComparison.Ordinal);
}

public static class SignSessions
{
    private static readonly ConcurrentDictionary<string, SignSession> Sessions = new(StringComparer.Ordinal);

    private static SignSession? Live(string id) =>
        Sessions.TryGetValue(id, out var s) && s.ExpiresUtc > DateTime.UtcNow ? s : null;

    public static void Map(WebApplication app)
    {
        app.MapPost("/sign-sessions", (HttpRequest req) =>
        {
            var s = new SignSession(Guid.NewGuid().ToString("N")[..12], Guid.NewGuid().ToString("N"));
            Sessions[s.Id] = s;
            var signUrl = $"{req.Scheme}://{req.Host}/sign-sessions/{s.Id}/page";
            return Results.Json(new { sessionId = s.Id, hostSecret = s.HostSecret, signUrl, expiresInSeconds = 1800 });
        });

        app.MapPut("/sign-sessions/{id}/page", async (string id, HttpRequest req) =>
        {
            if (Live(id) is not { } s) return Results.NotFound();
            if (!s.IsHost(req.Headers["X-Host-Secret"])) return Results.StatusCode(403);
            using var reader = new StreamReader(req.Body, Encoding.UTF8);
            s.PageHtml = await reader.ReadToEndAsync();
            return Results.NoContent();
        });

        app.MapGet("/sign-sessions/{id}/page", (string id) =>
            Live(id) is { PageHtml: not null } s
                ? Results.Content(s.PageHtml, "text/html; charset=utf-8")
                : Results.NotFound());

        // A phone's post: {"clientId", "revoke", "strokes"}, kept for the host as it came.
        app.MapPost("/sign-sessions/{id}/page", async (string id, HttpRequest req) =>
        {
            if (Live(id) is not { } s) return Results.StatusCode(410);
            using var reader = new StreamReader(req.Body, Encoding.UTF8);
            var json = await reader.ReadToEndAsync();
            string clientId;
            bool revoke;
            try
            {
                using var doc = JsonDocument.Parse(json);
                clientId = doc.RootElement.TryGetProperty("clientId", out var c) ? c.GetString() ?? "" : "";
                revoke = doc.RootElement.TryGetProperty("revoke", out var r) && r.ValueKind == JsonValueKind.True;
            }
            catch (JsonException)
            {
                return Results.BadRequest();
            }
            if (clientId.Length == 0) return Results.BadRequest();
            lock (s)
            {
                if (!revoke && !s.Signed.Add(clientId)) return Results.StatusCode(409);
                if (revoke) s.Signed.Remove(clientId);
                s.Posts.Add(json);
            }
            return Results.Json(new { ok = true });
        });

        // The host's read: the posts from index "after" on, and the index to ask from next time.
        app.MapGet("/sign-sessions/{id}/posts", (string id, int? after, HttpRequest req) =>
        {
            if (Live(id) is not { } s) return Results.NotFound();
            if (!s.IsHost(req.Headers["X-Host-Secret"])) return Results.StatusCode(403);
            lock (s)
            {
                var from = Math.Clamp(after ?? 0, 0, s.Posts.Count);
                return Results.Json(new { next = s.Posts.Count, posts = s.Posts.Skip(from).ToArray() });
            }
        });

        app.MapDelete("/sign-sessions/{id}", (string id, HttpRequest req) =>
        {
            if (Live(id) is not { } s) return Results.NotFound();
            if (!s.IsHost(req.Headers["X-Host-Secret"])) return Results.StatusCode(403);
            Sessions.TryRemove(id, out _);
            return Results.NoContent();
        });
    }
}
