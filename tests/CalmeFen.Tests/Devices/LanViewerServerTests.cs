/*
 * Runs SimpleLanHttpServer on a free loopback port, one per test instance. The tests check the
 * HTTP page and that a frame published on HidRawLanFrameSideChannel reaches a WebSocket client as
 * JSON. A client first receives the welcome style message set on the server and only then the
 * broadcasts.
 */
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using CalmeFen.HidDevice;
using CalmeFen.Test;

namespace CalmeFen.Tests.Devices;

public sealed class LanViewerServerTests : IDisposable
{
    private readonly SimpleLanHttpServer _server = new();
    private readonly int _port;

    public LanViewerServerTests()
    {
        // Port 0 makes the OS pick a free port. The probe listener is stopped before the server
        // binds that port, so the server can take it.
        using var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        _port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        _server.Start(_port);
    }

    public void Dispose() => _server.Dispose();

    /// <summary>
    /// A message may arrive in several WebSocket frames, so chunks are appended until EndOfMessage.
    /// Each receive is bounded at 5 seconds, so a missing message fails the test instead of hanging
    /// it.
    /// </summary>
    private static async Task<string> ReceiveTextAsync(ClientWebSocket ws)
    {
        var buf = new byte[8192];
        var sb = new StringBuilder();
        WebSocketReceiveResult r;
        do
        {
            r = await ws.ReceiveAsync(buf, CancellationToken.None).WaitAsync(TimeSpan.FromSeconds(5));
            sb.Append(Encoding.UTF8.GetString(buf, 0, r.Count));
        } while (!r.EndOfMessage);
        return sb.ToString();
    }

    [Fact]
    public async Task Serves_the_viewer_page_and_404_elsewhere()
    {
        using var http = new HttpClient { Timeout = TimeSpan.FromSeconds(5) };
        var page = await http.GetAsync($"http://127.0.0.1:{_port}/");
        Assert.Equal(HttpStatusCode.OK, page.StatusCode);
        var html = await page.Content.ReadAsStringAsync();
        Assert.Contains("/ws", html);
        Assert.Contains("hidf", html);
        Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync($"http://127.0.0.1:{_port}/nothing")).StatusCode);
    }

    [Fact]
    public async Task A_raw_hid_frame_reaches_the_viewer_over_ws()
    {
        // The style is set before connecting, so it is what the welcome message carries; 200 comes
        // back as eTh.
        _server.SetWelcomeStyleJson(ExperimentStrokeLanJson.BuildLanHidViewerWelcomeStyleJson(200));
        using var ws = new ClientWebSocket();
        await ws.ConnectAsync(new Uri($"ws://127.0.0.1:{_port}/ws"), CancellationToken.None);

        using (var welcome = JsonDocument.Parse(await ReceiveTextAsync(ws)))
        {
            Assert.Equal("style", welcome.RootElement.GetProperty("t").GetString());
            Assert.Equal(200, welcome.RootElement.GetProperty("eTh").GetInt32());
        }

        var frame = new HidTouchFrame(new[] { new HidTouchPoint(7, true, 0.25, 0.5, 30, 240, 100) }, 1);
        // Relay is subscribed only around Publish and removed in finally. RawFrame is static, so a
        // leftover handler would outlive this test.
        void Relay(string path, HidTouchFrame f) => _server.BroadcastUtf8(ExperimentStrokeLanJson.BuildHidDeviceFrameJson(path, f));
        HidRawLanFrameSideChannel.RawFrame += Relay;
        try { HidRawLanFrameSideChannel.Publish(@"\\?\hid#vid_1101&pid_0060&col03", frame); }
        finally { HidRawLanFrameSideChannel.RawFrame -= Relay; }

        using var msg = JsonDocument.Parse(await ReceiveTextAsync(ws));
        Assert.Equal("hidf", msg.RootElement.GetProperty("t").GetString());
        // Each entry of pts is a positional array: id, pressed as 1, x, y, and at index 5 the
        // value 240 given to HidTouchPoint.
        var pt = msg.RootElement.GetProperty("pts")[0];
        Assert.Equal(7, pt[0].GetInt32());
        Assert.Equal(1, pt[1].GetInt32());
        Assert.Equal(0.25, pt[2].GetDouble());
        Assert.Equal(0.5, pt[3].GetDouble());
        // The page draws max(w, h) >= eTh as eraser.
        Assert.Equal(240, pt[5].GetInt32());
    }
}
