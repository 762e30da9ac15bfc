/*
 * Runs a LanLiveViewHost end to end over HTTP. It serves a viewer page at a random token path,
 * answers other tokens with 404 and POST with 405, and streams published JSON packets as
 * server-sent events. A viewer that connects late gets the style packet and the latest snapBegin
 * to snapEnd snapshot, not the stroke published before it, and then every later packet. The viewer
 * count and its change event follow open event stream connections.
 */
using System.IO;
using System.Net;
using System.Net.Http;
using CalmeFen.Share;

namespace CalmeFen.Tests.Meeting;

public class LanLiveViewHostTests
{
    /// <summary>The host binds every interface and prints the LAN address; the test reaches it on loopback.</summary>
    private static Uri OnLoopback(string url) => new UriBuilder(url) { Host = "127.0.0.1" }.Uri;

    /// <summary>
    /// Reads one server-sent event: a data line, then the blank line that ends it. Each read waits
    /// at most five seconds, so a missing event fails the test instead of hanging. Returns the text
    /// after the data prefix.
    /// </summary>
    private static async Task<string> NextEventAsync(StreamReader reader)
    {
        var line = await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5));
        Assert.StartsWith("data: ", line);
        Assert.Equal(string.Empty, await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
        return line!["data: ".Length..];
    }

    [Fact]
    public async Task ViewersGetThePageTheCurrentBoardAndEveryLaterPacket()
    {
        await using var host = new LanLiveViewHost();
        var counts = new List<int>();
        host.ViewerCountChanged += n => { lock (counts) counts.Add(n); };
        var url = OnLoopback(host.Start());
        Assert.True(host.IsActive);
        Assert.Matches("^/v/[0-9a-f]{16}$", url.AbsolutePath);
        using var http = new HttpClient();

        Assert.Contains("new EventSource(", await http.GetStringAsync(url));
        // A token of the right shape that the host did not issue still gets 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(new UriBuilder(url) { Path = "/v/0000000000000000" }.Uri)).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.PostAsync(url, new StringContent("x"))).StatusCode);

        // Published before anyone watches: an old page, then the snapshot that replaces it.
        await host.TryPublishJsonAsync("""{"t":"style","w":1920,"h":1080}""");
        await host.TryPublishJsonAsync("""{"t":"s","id":"old","p":[1,2,3,4]}""");
        await host.TryPublishJsonAsync("""{"t":"snapBegin"}""");
        await host.TryPublishJsonAsync("""{"t":"s","id":"a","p":[5,6,7,8]}""");
        await host.TryPublishJsonAsync("""{"t":"snapEnd"}""");

        // The event stream lives at the page path plus /events. Reading headers only keeps the
        // body open as a live stream.
        var events = new UriBuilder(url) { Path = url.AbsolutePath + "/events" }.Uri;
        using var resp = await http.GetAsync(events, HttpCompletionOption.ResponseHeadersRead);
        Assert.Equal("text/event-stream", resp.Content.Headers.ContentType!.MediaType);
        using var reader = new StreamReader(await resp.Content.ReadAsStreamAsync());
        Assert.Equal("""{"t":"style","w":1920,"h":1080}""", await NextEventAsync(reader));
        Assert.Equal("""{"t":"snapBegin"}""", await NextEventAsync(reader));
        Assert.Equal("""{"t":"s","id":"a","p":[5,6,7,8]}""", await NextEventAsync(reader));
        Assert.Equal("""{"t":"snapEnd"}""", await NextEventAsync(reader));
        // The viewer counts once its event stream is open, not when the page is fetched.
        Assert.Equal(1, host.ViewerCount);

        await host.TryPublishJsonAsync("{\"t\":\"s\",\n\"id\":\"b\"}");
        // A packet with a line break goes out as one event of two data lines.
        Assert.Equal("data: {\"t\":\"s\",", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));
        Assert.Equal("data: \"id\":\"b\"}", await reader.ReadLineAsync().WaitAsync(TimeSpan.FromSeconds(5)));

        // A closed page leaves the viewer count.
        reader.Dispose();
        resp.Dispose();
        // The host notices the closed connection asynchronously, so poll for up to five seconds
        // for the count to fall.
        var deadline = DateTime.UtcNow.AddSeconds(5);
        while (host.ViewerCount != 0 && DateTime.UtcNow < deadline)
            await Task.Delay(20);
        Assert.Equal(0, host.ViewerCount);
        lock (counts)
            Assert.Equal(new[] { 1, 0 }, counts);

        host.Stop();
        Assert.False(host.IsActive);
        // After Stop nothing listens, so the request fails at the connection and gets no HTTP
        // status.
        await Assert.ThrowsAnyAsync<HttpRequestException>(() => http.GetStringAsync(url));
    }
}
