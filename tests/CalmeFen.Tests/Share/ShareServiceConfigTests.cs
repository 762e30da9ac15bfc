/*
 * Checks how ShareServiceConfig normalizes its base URL. Surrounding spaces and trailing slashes
 * are trimmed, and a base with a path keeps that path in the derived endpoints. Null, slash-only,
 * non-HTTP and scheme-less values fall back to DefaultBaseUrl.
 */
namespace CalmeFen.Tests.Share;

/// <summary>ShareServiceConfig is process-wide state: tests that set it share this collection.</summary>
[CollectionDefinition("ShareServiceConfig")]
public class ShareServiceConfigCollection;

[Collection("ShareServiceConfig")]
public class ShareServiceConfigTests
{
    [Fact]
    public void SetBaseUrlTrimsSlashesAndTheDerivedUrlsFollowIt()
    {
        ShareServiceConfig.SetBaseUrl("  http://127.0.0.1:5123/// ");
        Assert.Equal("http://127.0.0.1:5123", ShareServiceConfig.BaseUrl);
        Assert.Equal("http://127.0.0.1:5123/transcript", ShareServiceConfig.TranscriptApiUrl);

        ShareServiceConfig.SetBaseUrl("https://127.0.0.1:6000/cloud/");
        Assert.Equal("https://127.0.0.1:6000/cloud/api/File", ShareServiceConfig.FileApiUrl);
        Assert.Equal("https://127.0.0.1:6000/cloud/sign-sessions", ShareServiceConfig.SignSessionsApiUrl);
    }

    [Theory]
    [InlineData(null)]
    [InlineData("///")]
    [InlineData("ftp://127.0.0.1/share")]
    [InlineData("127.0.0.1:5000")]
    public void UnsetOrInvalidValuesFallBackToTheDefault(string? value)
    {
        // A valid value is set first, so the check shows the fallback replacing it rather than
        // leaving it in place.
        ShareServiceConfig.SetBaseUrl("http://127.0.0.1:5123");
        ShareServiceConfig.SetBaseUrl(value);
        Assert.Equal(ShareServiceConfig.DefaultBaseUrl, ShareServiceConfig.BaseUrl);
    }
}
