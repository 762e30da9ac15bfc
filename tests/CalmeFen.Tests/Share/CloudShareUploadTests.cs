/*
 * Uploads a PDF through ShareFlowCoordinator to an in-process ShareServer app. The returned
 * /share/ link has to serve the same bytes. A refused upload surfaces as an IOException carrying
 * the status and the service's message. ShareServiceConfig is pointed at the test server and reset
 * to null afterwards, and the collection keeps other tests that change it from running at the same
 * time.
 */
using System.IO;
using System.Net.Http;
using CalmeFen.Share;
using ShareServer;

namespace CalmeFen.Tests.Share;

[Collection("ShareServiceConfig")]
public class CloudShareUploadTests
{
    [Fact]
    public async Task TheExportedPdfIsUploadedAndItsLinkServesIt()
    {
        var app = ShareServerApp.Start(0);
        var dir = Directory.CreateTempSubdirectory("calmefen-share-").FullName;
        try
        {
            ShareServiceConfig.SetBaseUrl(app.BaseUrl());
            var pdf = Path.Combine(dir, "board-20260101-080000.pdf");
            var bytes = "%PDF-1.4 lesson\n%%EOF\n"u8.ToArray();
            File.WriteAllBytes(pdf, bytes);

            var url = await ShareFlowCoordinator.UploadPdfAsync(ShareServiceConfig.ShareUploadUrl, pdf, default);
            Assert.StartsWith(app.BaseUrl() + "/share/", url);
            using var http = new HttpClient();
            Assert.Equal(bytes, await http.GetByteArrayAsync(url));

            // A refusal carries the service's error text.
            var empty = Path.Combine(dir, "empty.pdf");
            // The service refuses an empty file with 400.
            File.WriteAllBytes(empty, []);
            var ex = await Assert.ThrowsAsync<IOException>(
                () => ShareFlowCoordinator.UploadPdfAsync(ShareServiceConfig.ShareUploadUrl, empty, default));
            Assert.Contains("400", ex.Message);
            Assert.Contains("file is required", ex.Message);
        }
        finally
        {
            ShareServiceConfig.SetBaseUrl(null);
            Directory.Delete(dir, true);
            await app.StopAsync();
        }
    }
}
