/*
 * Tests the two LAN HTTP hosts over loopback. LanShareHost serves one PDF at a random /s/ token
 * path with a download name built from the name it was given, and each Start issues a new token
 * that kills the old link. LanSignatureHost serves a signing page and turns JSON posts into
 * SignatureInkRequest events. It allows one submission per client until that client revokes.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using CalmeFen.Share;

namespace CalmeFen.Tests.Share;

public class LanHostsTests
{
    /// <summary>The hosts bind every interface and print the LAN address; the tests reach them on loopback.</summary>
    private static Uri OnLoopback(string url) => new UriBuilder(url) { Host = "127.0.0.1" }.Uri;

    /// <summary>
    /// Keeps the scheme, host and port but swaps the path, to probe other paths on the same
    /// listener.
    /// </summary>
    private static Uri WithPath(Uri u, string path) => new UriBuilder(u) { Path = path }.Uri;

    [Fact]
    public async Task LanShareHostServesThePdfAtItsTokenPathOnly()
    {
        var pdf = Encoding.ASCII.GetBytes("%PDF-1.4 board\n%%EOF\n");
        using var host = new LanShareHost();
        // The name has a folder and embedded quotes. The download name keeps only the last
        // segment, drops the quotes and adds .pdf, giving Lesson 3.pdf.
        var url = OnLoopback(host.Start(pdf, @"exports/Lesson ""3"""));
        Assert.Matches("^/s/[0-9a-f]{16}\\.pdf$", url.AbsolutePath);
        using var http = new HttpClient();

        using (var resp = await http.GetAsync(url))
        {
            Assert.Equal(HttpStatusCode.OK, resp.StatusCode);
            Assert.Equal("application/pdf", resp.Content.Headers.ContentType!.MediaType);
            // Trim covers a FileName that comes back wrapped in quotes from the header.
            Assert.Equal("Lesson 3.pdf", resp.Content.Headers.ContentDisposition!.FileName!.Trim('"'));
            Assert.Equal(pdf, await resp.Content.ReadAsByteArrayAsync());
        }

        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(WithPath(url, "/s/0000000000000000.pdf"))).StatusCode);
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await http.PostAsync(url, new ByteArrayContent(pdf))).StatusCode);

        // A new Start gives a new token, so the old link stops working.
        var next = OnLoopback(host.Start(pdf));
        Assert.NotEqual(url.AbsolutePath, next.AbsolutePath);
        // The old path on the same listener now answers 404.
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(WithPath(next, url.AbsolutePath))).StatusCode);
        host.Stop();
        Assert.False(host.IsRunning);
    }

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task LanSignatureHostServesItsPageAndHandsSubmissionsToItsInkHost()
    {
        using var host = new LanSignatureHost();
        // Events and session state are read through the ISignatureInkHost interface the host
        // implements.
        ISignatureInkHost inkHost = host;
        var got = new List<SignatureInkRequest>();
        inkHost.SignatureRequestReceived += r => { lock (got) got.Add(r); };
        var url = OnLoopback(host.Start());
        Assert.True(inkHost.IsSessionActive);
        using var http = new HttpClient();

        var page = await http.GetStringAsync(url);
        Assert.Contains("<canvas id=\"pad\">", page);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(WithPath(url, "/g/wrongtoken"))).StatusCode);

        const string sign = "{\"clientId\":\"phone-0001\",\"strokes\":[{\"points\":[{\"x\":1,\"y\":2},{\"x\":3.5,\"y\":4}]}," +
                            "{\"points\":[{\"x\":9,\"y\":9}]}]}";
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(url, Json(sign))).StatusCode);
        // The event has already fired by the time the post returns, so there is no wait before
        // this check.
        var first = Assert.Single(got);
        Assert.Equal("phone-0001", first.ClientId);
        Assert.False(first.Revoke);
        // The one-point stroke is dropped; the other arrives with its points.
        var stroke = Assert.Single(first.Strokes!);
        Assert.Equal(new[] { (1f, 2f), (3.5f, 4f) }, stroke.Points.Select(p => (p.X, p.Y)));

        // One submission per client until it revokes; bad bodies are refused without using it up.
        Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync(url, Json(sign))).StatusCode);
        // A clientId of five characters is refused with 400, and so is the valid body sent as
        // text/plain.
        Assert.Equal(HttpStatusCode.BadRequest, (await http.PostAsync(url, Json("{\"clientId\":\"short\"}"))).StatusCode);
        Assert.Equal(HttpStatusCode.BadRequest,
            (await http.PostAsync(url, new StringContent(sign, Encoding.UTF8, "text/plain"))).StatusCode);
        Assert.Equal(HttpStatusCode.OK,
            (await http.PostAsync(url, Json("{\"clientId\":\"phone-0001\",\"revoke\":true}"))).StatusCode);
        // After the revoke, the same client may submit again. Only the middle event is a revoke.
        Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(url, Json(sign))).StatusCode);
        Assert.Equal(new[] { false, true, false }, got.Select(r => r.Revoke));

        inkHost.Stop();
        Assert.False(inkHost.IsSessionActive);
        // Stop also clears SignUrl.
        Assert.Null(inkHost.SignUrl);
    }
}
