using CalmeFen.Share;
using ShareServer;

namespace CalmeFen.Tests.Meeting;

[Collection("ShareServiceConfig")]
public class WebShareTranscriptClientTests
{
    // A PNG signature and IHDR header for a 640 x 360 page: enough for the service to read its size.
    private static readonly byte[] PagePng =
    [
        0x89, (byte)'P', (byte)'N', (byte)'G', 0x0D, 0x0A, 0x1A, 0x0A,
        0, 0, 0, 13, (byte)'I', (byte)'H', (byte)'D', (byte)'R',
        0, 0, 0x02, 0x80, 0, 0, 0x01, 0x68, 8, 6, 0, 0, 0,
    ];

    [Fact]
    public async Task APageIsTranscribedAndTheServiceErrorsAreMapped()
    {
        var app = ShareServerApp.Start(0);
        try
        {
            ShareServiceConfig.SetBaseUrl(app.BaseUrl());

            var ok = await WebShareTranscriptClient.TranscribePngAsync(PagePng, "  minutes  ");
            Assert.Equal(MeetingArkTranscriptError.None, ok.Error);
            Assert.Equal($"Page image 640x360 px, {PagePng.Length} bytes. Prompt: minutes", ok.Text);

            // A refusal carries the service's own error text.
            var refused = await WebShareTranscriptClient.TranscribePngAsync("not a png image bytes"u8.ToArray(), "");
            Assert.Equal(MeetingArkTranscriptError.Failed, refused.Error);
            Assert.Null(refused.Text);
            Assert.Equal("image must be a PNG", refused.Detail);
        }
        finally
        {
            await app.StopAsync();
        }

        // Nothing listens any more: the service is unavailable.
        try
        {
            var down = await WebShareTranscriptClient.TranscribePngAsync(PagePng, "");
            Assert.Equal(MeetingArkTranscriptError.ServiceUnavailable, down.Error);
        }
        finally
        {
            ShareServiceConfig.SetBaseUrl(null);
        }
    }
}
