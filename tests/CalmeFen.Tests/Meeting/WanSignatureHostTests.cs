/*
 * Starts a real ShareServer app on a free port and drives a WanSignatureHost against it.
 * StartAsync opens a signing session on the service and returns its public URL. Phone posts to
 * that URL reach the host's SignatureRequestReceived event, and Stop ends the session so the page
 * goes away. A second test shows StartAsync throwing when nothing listens and leaving no session
 * active.
 */
using System.Net;
using System.Net.Http;
using System.Text;
using CalmeFen.Share;
using ShareServer;

namespace CalmeFen.Tests.Meeting;

public class WanSignatureHostTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    private static StringContent Json(string json) => new(json, Encoding.UTF8, "application/json");

    [Fact]
    public async Task PhonePostsToTheCloudSigningPageReachTheHostUntilItStops()
    {
        // Port 0 lets the server take any free port; BaseUrl reports the address it got.
        var app = ShareServerApp.Start(0);
        try
        {
            using var host = new WanSignatureHost();
            var got = new List<SignatureInkRequest>();
            // Completes once the second request, the revoke, has arrived. Continuations run
            // asynchronously, so the test does not resume inside the event handler while the lock
            // is held.
            var two = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            host.SignatureRequestReceived += r => { lock (got) { got.Add(r); if (got.Count == 2) two.TrySetResult(); } };
            var signUrl = await host.StartAsync(app.BaseUrl() + "/");
            Assert.StartsWith(app.BaseUrl() + "/sign-sessions/", signUrl);
            Assert.True(host.IsSessionActive);
            // Right after start, more than 29 minutes of the session remain.
            Assert.True(host.Remaining > TimeSpan.FromMinutes(29));

            using var http = new HttpClient();
            // The phone gets the LAN host's signing page, which posts back to its own address.
            Assert.Contains("<canvas id=\"pad\">", await http.GetStringAsync(signUrl));
            const string sign = "{\"clientId\":\"phone-0001\",\"strokes\":[{\"points\":[{\"x\":1,\"y\":2},{\"x\":3.5,\"y\":4}]}]}";
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(signUrl, Json(sign))).StatusCode);
            // A second post from the same client before it revokes is refused with 409.
            Assert.Equal(HttpStatusCode.Conflict, (await http.PostAsync(signUrl, Json(sign))).StatusCode);
            Assert.Equal(HttpStatusCode.OK, (await http.PostAsync(signUrl, Json("{\"clientId\":\"phone-0001\",\"revoke\":true}"))).StatusCode);

            await two.Task.WaitAsync(Wait);
            lock (got)
            {
                Assert.Equal("phone-0001", got[0].ClientId);
                Assert.False(got[0].Revoke);
                var stroke = Assert.Single(got[0].Strokes!);
                Assert.Equal(new[] { (1f, 2f), (3.5f, 4f) }, stroke.Points.Select(p => (p.X, p.Y)));
                Assert.True(got[1].Revoke);
            }

            // Stopping ends the session on the service, so the page is gone for the phones.
            host.Stop();
            Assert.False(host.IsSessionActive);
            var deadline = DateTime.UtcNow + Wait;
            HttpStatusCode status;
            // The session's end reaches the service asynchronously, so poll until the page stops
            // answering OK or ten seconds pass.
            while ((status = (await http.GetAsync(signUrl)).StatusCode) == HttpStatusCode.OK && DateTime.UtcNow < deadline)
                await Task.Delay(50);
            Assert.Equal(HttpStatusCode.NotFound, status);
        }
        finally
        {
            await app.StopAsync();
            await app.DisposeAsync();
        }
    }

    [Fact]
    public async Task AnUnreachableServiceFailsTheStart()
    {
        using var host = new WanSignatureHost();
        // A port on this machine with nothing listening.
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        var port = ((IPEndPoint)listener.LocalEndpoint).Port;
        // Stopping frees the port, so a connection attempt to it is refused.
        listener.Stop();
        await Assert.ThrowsAsync<HttpRequestException>(() => host.StartAsync($"http://127.0.0.1:{port}"));
        Assert.False(host.IsSessionActive);
    }
}
