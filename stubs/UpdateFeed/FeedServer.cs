// Stand-in for the update feed, which can't be had here: a small HTTP server on 127.0.0.1 that
// serves one installer file from a folder and, at /latest.json, the version given at start with
// the file's name, SHA-256 and size, computed from the file at each request.
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text.Json;

namespace UpdateFeed;

public sealed class FeedServer : IDisposable
{
    readonly HttpListener _listener = new();
    readonly string _folder;
    readonly string _version;

    public string BaseUrl { get; }

    FeedServer(string folder, string version, int port)
    {
        _folder = Path.GetFullPath(folder);
        _version = version;
        BaseUrl = $"http://127.0.0.1:{port}/";
        _listener.Prefixes.Add(BaseUrl);
        _listener.Start();
        _ = Task.Run(ServeAsync);
    }

    /// <summary>Serves <paramref name="folder"/> on 127.0.0.1; port 0 picks a free one.</summary>
    public static FeedServer Start(string folder, string version, int port = 0)
    {
        if (port == 0)
        {
            var probe = new TcpListener(IPAddress.Loopback, 0);
            probe.Start();
            port = ((IPEndPoint)probe.LocalEndpoint).Port;
            probe.Stop();
        }
        return new FeedServer(folder, version, port);
    }

    string? Installer() => Directory.GetFiles(_folder).Select(Path.GetFileName).OfType<string>().Order().FirstOrDefault();

    async Task ServeAsync()
    {
        while (_listener.IsListening)
        {
            HttpListenerContext ctx;
            try { ctx = await _listener.GetContextAsync(); }
            catch (Exception) { return; }
            try { Answer(ctx); }
            catch (Exception) { ctx.Response.StatusCode = 500; }
            finally { ctx.Response.Close(); }
        }
    }

    void Answer(HttpListenerContext ctx)
    {
        var name = Uri.UnescapeDataString(ctx.Request.Url!.AbsolutePath.TrimStart('/'));
        var installer = Installer();
        byte[] body;
        if (name == "latest.json" && installer != null)
        {
            var bytes = File.ReadAllBytes(Path.Combine(_folder, installer));
            body = JsonSerializer.SerializeToUtf8Bytes(new
            {
                version = _version,
                file = installer,
                sha256 = Convert.ToHexString(SHA256.HashData(bytes)),
                size = bytes.LongLength,
            });
            ctx.Response.ContentType = "application/json";
        }
        else if (installer != null && name == installer)
        {
            body = File.ReadAllBytes(Path.Combine(_folder, installer));
            ctx.Response.ContentType = "application/octet-stream";
        }
        else
        {
            ctx.Response.StatusCode = 404;
            return;
        }
        ctx.Response.ContentLength64 = body.Length;
        ctx.Response.OutputStream.Write(body);
    }

    public void Dispose() => _listener.Close();

    /// <summary>UpdateFeed &lt;folder&gt; &lt;version&gt; [port]: serves until Enter.</summary>
    public static void Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.Error.WriteLine("usage: UpdateFeed <folder> <version> [port]");
            return;
        }
        using var server = Start(args[0], args[1], args.Length > 2 ? int.Parse(args[2]) : 0);
        Console.WriteLine($"update feed at {server.BaseUrl} (set CALMEFEN_UPDATE_FEED to it); Enter stops");
        Console.ReadLine();
    }
}
