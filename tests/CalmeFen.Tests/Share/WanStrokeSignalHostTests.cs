/*
 * Starts a ShareServer app and a WanStrokeSignalHost against it, then joins as a viewer through
 * the SignalR stroke hub to check the whole path. The host puts a viewer page under
 * /live-sessions/, reports the viewer count and forwards published JSON packets unchanged as
 * stroke messages. On disposal it ends the session, which notifies viewers and removes the page.
 */
using System.Net;
using System.Net.Http;
using CalmeFen.Share;
using Microsoft.AspNetCore.SignalR.Client;
using ShareServer;

namespace CalmeFen.Tests.Share;

public class WanStrokeSignalHostTests
{
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(10);

    [Fact]
    public async Task PublishedStrokesReachAViewerAndEndingTheSessionClosesIt()
    {
        var app = ShareServerApp.Start(0);
        try
        {
            var baseUrl = app.BaseUrl();
            var host = new WanStrokeSignalHost();
            await host.StartAsync(baseUrl + "/");
            Assert.True(host.IsConnected);

            // The viewer page was written to the service and is where the viewer URL points.
            using var http = new HttpClient();
            var viewerUrl = host.ViewerUrl!;
            Assert.StartsWith(baseUrl + "/live-sessions/", viewerUrl);
            Assert.Contains("JoinViewer", await http.GetStringAsync(viewerUrl));
            // Segments run /, then live-sessions/, then the session id with a trailing slash,
            // which is trimmed off.
            var sessionId = new Uri(viewerUrl).Segments[2].TrimEnd('/');

            var counted = new TaskCompletionSource<int>(TaskCreationOptions.RunContinuationsAsynchronously);
            // Subscribed before the viewer joins, so the first positive count cannot be missed.
            host.ViewerCountChanged += n => { if (n > 0) counted.TrySetResult(n); };
            var received = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
            var ended = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
            await using var viewer = new HubConnectionBuilder().WithUrl(baseUrl + "/hubs/stroke").Build();
            viewer.On<string>("stroke", json => received.TrySetResult(json));
            viewer.On("sessionEnded", () => ended.TrySetResult());
            await viewer.StartAsync();
            // JoinViewer returns true for a session id the service knows.
            Assert.True(await viewer.InvokeAsync<bool>("JoinViewer", sessionId));

            Assert.Equal(1, await counted.Task.WaitAsync(Wait));
            Assert.Equal(1, host.ViewerCount);

            const string packet = "{\"t\":\"stroke\",\"p\":[0.1,0.2,0.3,0.4]}";
            await host.TryPublishJsonAsync(packet);
            // The packet reaches the viewer as the exact string that was published.
            Assert.Equal(packet, await received.Task.WaitAsync(Wait));

            // Disposal both ends the session for viewers and clears the host's active state and
            // viewer URL.
            await host.DisposeAsync();
            await ended.Task.WaitAsync(Wait);
            Assert.False(host.IsActive);
            Assert.Null(host.ViewerUrl);
            Assert.Equal(HttpStatusCode.NotFound, (await http.GetAsync(viewerUrl)).StatusCode);
        }
        finally
        {
            await app.StopAsync();
        }
    }
}
