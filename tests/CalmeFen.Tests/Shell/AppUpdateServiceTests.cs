/*
 * Tests the update service end to end against a local feed server. Each test writes an installer
 * file into a temporary home, starts a feed that announces a version, and points the settings at
 * the feed's URL. It then drives the check and the download and reads the phase the service
 * reports. DownloadAsync waits on the Changed event until the phase becomes ReadyToInstall or
 * DownloadFailed. The service is static, so the Shell collection runs these tests one after
 * another, and Dispose clears the feed URL.
 */
using System.IO;
using UpdateFeed;

namespace CalmeFen.Tests.Shell;

[Collection("Shell")]
public class AppUpdateServiceTests : IDisposable
{
    readonly ShellHome _home = new();

    public void Dispose()
    {
        AppSettings.UpdateFeedUrl = null;
        _home.Dispose();
    }

    static async Task<AppUpdatePhase> DownloadAsync()
    {
        // RunContinuationsAsynchronously stops the awaiting test from resuming inline inside the
        // service's Changed handler.
        var done = new TaskCompletionSource<AppUpdatePhase>(TaskCreationOptions.RunContinuationsAsynchronously);
        void OnChanged()
        {
            // Only these two final phases complete the wait, and the phases in between are
            // ignored. TrySetResult lets a later event fire without throwing.
            if (AppUpdateService.Current.Phase is AppUpdatePhase.ReadyToInstall or AppUpdatePhase.DownloadFailed)
                done.TrySetResult(AppUpdateService.Current.Phase);
        }
        // The handler is subscribed before StartDownload, so a phase change raised at once is not
        // missed.
        AppUpdateService.Changed += OnChanged;
        try
        {
            AppUpdateService.StartDownload();
            // If the service hangs, the test fails with a TimeoutException after 30 seconds
            // instead of waiting forever.
            return await done.Task.WaitAsync(TimeSpan.FromSeconds(30));
        }
        finally { AppUpdateService.Changed -= OnChanged; }
    }

    (FeedServer server, string installer) StartFeed(string version)
    {
        var folder = Path.Combine(_home.Dir, "feed");
        Directory.CreateDirectory(folder);
        var installer = Path.Combine(folder, "CalmeFenSetup.exe");
        // Writes a fixed pattern of 300,000 bytes, each value (i * 7) cut to a byte, so the
        // content is the same on every run.
        File.WriteAllBytes(installer, Enumerable.Range(0, 300_000).Select(i => (byte)(i * 7)).ToArray());
        var server = FeedServer.Start(folder, version);
        // Dispose sets this URL back to null.
        AppSettings.UpdateFeedUrl = server.BaseUrl;
        return (server, installer);
    }

    [Fact]
    public async Task FindsNewerVersionAndDownloadsVerifiedInstaller()
    {
        // 99.1.0 is above the running version, so the check must report Available.
        var (server, _) = StartFeed("99.1.0");
        using var _s = server;
        var installReady = 0;
        void OnReady() => installReady++;
        AppUpdateService.InstallReady += OnReady;
        try
        {
            Assert.True(AppUpdateService.IsEnabled);
            await AppUpdateService.CheckNowAsync(forceCheck: true);
            Assert.Equal(AppUpdatePhase.Available, AppUpdateService.Current.Phase);
            Assert.Equal("99.1.0", AppUpdateService.Current.RemoteVersion);

            Assert.Equal(AppUpdatePhase.ReadyToInstall, await DownloadAsync());
            // InstallReady fires exactly once for one verified download.
            Assert.Equal(1, installReady);
            Assert.True(File.Exists(Path.Combine(_home.Dir, "updates", "CalmeFenSetup.exe")));
        }
        finally { AppUpdateService.InstallReady -= OnReady; }
    }

    [Fact]
    public async Task OlderFeedVersionIsUpToDate()
    {
        // 0.0.1 is below the running version, so the check reports UpToDate.
        var (server, _) = StartFeed("0.0.1");
        using var _s = server;
        await AppUpdateService.CheckNowAsync(forceCheck: true);
        Assert.Equal(AppUpdatePhase.UpToDate, AppUpdateService.Current.Phase);
    }

    [Fact]
    public async Task CorruptDownloadIsRefusedAndRemoved()
    {
        var (server, installer) = StartFeed("99.2.0");
        using var _s = server;
        await AppUpdateService.CheckNowAsync(forceCheck: true);
        Assert.Equal(AppUpdatePhase.Available, AppUpdateService.Current.Phase);

        // The file changes on the feed after the check announced its checksum.
        var bytes = File.ReadAllBytes(installer);
        // XOR with 0xFF flips every bit of one byte, so the file no longer matches the checksum
        // the check already read.
        bytes[1234] ^= 0xFF;
        File.WriteAllBytes(installer, bytes);

        Assert.Equal(AppUpdatePhase.DownloadFailed, await DownloadAsync());
        // A download that fails verification is deleted rather than left in the updates folder,
        // and there is then nothing to launch.
        Assert.False(File.Exists(Path.Combine(_home.Dir, "updates", "CalmeFenSetup.exe")));
        Assert.False(AppUpdateService.TryLaunchDownloaded());
    }
}
