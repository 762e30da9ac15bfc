using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;

namespace CalmeFen;

/// <summary>What the update buttons show: the phase, the version found and the download progress (0..1).</summary>
internal sealed record AppUpdateView(AppUpdatePhase Phase, string? RemoteVersion, double Progress);

/// <summary>
/// Checks the update feed (<see cref="AppSettings.UpdateFeedUrl"/>) daily or on demand, downloads
/// the installer it names, verifies it against the feed's SHA-256 and size, and launches it.
/// The feed answers GET latest.json with {"version","file","sha256","size"} and serves the file
/// beside it.
/// </summary>
internal static class AppUpdateService
{
    sealed record Manifest(string Version, string File, string Sha256, long Size);

    static readonly HttpClient Http = new() { Timeout = TimeSpan.FromSeconds(60) };
    static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    static readonly SemaphoreSlim CheckGate = new(1, 1);
    static readonly object Lock = new();
    static Manifest? _manifest;
    static string? _downloadedPath;

    /// <summary>Raised, on any thread, whenever <see cref="Current"/> changes.</summary>
    public static event Action? Changed;

    /// <summary>Raised once a downloaded installer has been verified and can be launched.</summary>
    public static event Action? InstallReady;

    public static bool IsEnabled => FeedBase() != null;

    public static AppUpdateView Current { get; private set; } = new(AppUpdatePhase.Idle, null, 0);

    static Uri? FeedBase()
    {
        var url = AppSettings.UpdateFeedUrl?.Trim();
        if (string.IsNullOrEmpty(url))
            return null;
        if (!url.EndsWith('/'))
            url += "/";
        return Uri.TryCreate(url, UriKind.Absolute, out var uri)
               && (uri.Scheme == Uri.UriSchemeHttp || uri.Scheme == Uri.UriSchemeHttps)
            ? uri
            : null;
    }

    static void Set(AppUpdatePhase phase, string? remoteVersion, double progress = 0)
    {
        Current = new AppUpdateView(phase, remoteVersion, progress);
        Changed?.Invoke();
    }

    /// <summary>Checks at most once a day; an update found is downloaded at once.</summary>
    public static async Task CheckDailyAsync()
    {
        if (!IsEnabled)
            return;
        try
        {
            var stamp = AppLocalDataPaths.Combine("update-check.txt");
            if (File.Exists(stamp) && DateTime.UtcNow - File.GetLastWriteTimeUtc(stamp) < TimeSpan.FromDays(1))
                return;
            await CheckNowAsync(forceCheck: false).ConfigureAwait(false);
            if (Current.Phase == AppUpdatePhase.CheckFailed)
                return;
            File.WriteAllText(stamp, DateTime.UtcNow.ToString("O"));
            if (Current.Phase == AppUpdatePhase.Available)
                StartDownload();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("AppUpdate: daily check", ex);
        }
    }

    /// <summary>
    /// Asks the feed for its version. A download or install under way is never interrupted; a
    /// downloaded installer is kept unless <paramref name="forceCheck"/>.
    /// </summary>
    public static async Task CheckNowAsync(bool forceCheck)
    {
        var feed = FeedBase();
        if (feed == null)
            return;
        await CheckGate.WaitAsync().ConfigureAwait(false);
        try
        {
            var phase = Current.Phase;
            if (phase is AppUpdatePhase.Downloading or AppUpdatePhase.Installing
                || (!forceCheck && phase == AppUpdatePhase.ReadyToInstall))
                return;
            Set(AppUpdatePhase.Checking, Current.RemoteVersion);
            try
            {
                var json = await Http.GetStringAsync(new Uri(feed, "latest.json")).ConfigureAwait(false);
                var manifest = JsonSerializer.Deserialize<Manifest>(json, JsonOptions);
                if (manifest == null || string.IsNullOrWhiteSpace(manifest.File)
                    || !Version.TryParse(manifest.Version, out var remote)
                    || !Version.TryParse(AppVersionDisplay.GetDisplayAssemblyVersion(), out var local))
                {
                    Set(AppUpdatePhase.CheckFailed, null);
                    return;
                }
                lock (Lock)
                {
                    _manifest = manifest;
                    _downloadedPath = null;
                }
                Set(remote > local ? AppUpdatePhase.Available : AppUpdatePhase.UpToDate, manifest.Version);
            }
            catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException or IOException)
            {
                CrashLogger.Log("AppUpdate: check failed: " + ex.Message);
                Set(AppUpdatePhase.CheckFailed, null);
            }
        }
        finally
        {
            CheckGate.Release();
        }
    }

    /// <summary>Downloads the installer found by the last check, in the background.</summary>
    public static void StartDownload()
    {
        Manifest? manifest;
        lock (Lock)
        {
            manifest = _manifest;
            if (manifest == null || FeedBase() == null
                || Current.Phase is not (AppUpdatePhase.Available or AppUpdatePhase.DownloadFailed or AppUpdatePhase.UacCancelled))
                return;
            Set(AppUpdatePhase.Downloading, manifest.Version);
        }
        _ = Task.Run(() => DownloadAsync(manifest));
    }

    static async Task DownloadAsync(Manifest manifest)
    {
        var path = AppLocalDataPaths.Combine("updates", Path.GetFileName(manifest.File));
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            using var response = await Http.GetAsync(new Uri(FeedBase()!, manifest.File), HttpCompletionOption.ResponseHeadersRead)
                .ConfigureAwait(false);
            response.EnsureSuccessStatusCode();
            using (var source = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
            using (var target = File.Create(path))
            {
                var buffer = new byte[81920];
                long done = 0;
                int lastPercent = -1, n;
                while ((n = await source.ReadAsync(buffer).ConfigureAwait(false)) > 0)
                {
                    await target.WriteAsync(buffer.AsMemory(0, n)).ConfigureAwait(false);
                    done += n;
                    int percent = manifest.Size > 0 ? (int)Math.Min(100, done * 100 / manifest.Size) : 0;
                    if (percent != lastPercent)
                    {
                        lastPercent = percent;
                        Set(AppUpdatePhase.Downloading, manifest.Version, percent / 100d);
                    }
                }
            }
            if (!await VerifyAsync(path, manifest).ConfigureAwait(false))
            {
                CrashLogger.Log("AppUpdate: downloaded installer does not match the feed's checksum");
                File.Delete(path);
                Set(AppUpdatePhase.DownloadFailed, manifest.Version);
                return;
            }
            lock (Lock)
                _downloadedPath = path;
            Set(AppUpdatePhase.ReadyToInstall, manifest.Version, 1);
            InstallReady?.Invoke();
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("AppUpdate: download", ex);
            try { File.Delete(path); } catch { }
            Set(AppUpdatePhase.DownloadFailed, manifest.Version);
        }
    }

    static async Task<bool> VerifyAsync(string path, Manifest manifest)
    {
        if (!File.Exists(path) || (manifest.Size > 0 && new FileInfo(path).Length != manifest.Size))
            return false;
        using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream).ConfigureAwait(false);
        return string.Equals(Convert.ToHexString(hash), manifest.Sha256?.Trim(), StringComparison.OrdinalIgnoreCase);
    }

    /// <summary>Checks the downloaded installer once more, then launches it.</summary>
    public static async Task<bool> TryConfirmAndLaunchAsync()
    {
        Manifest? manifest;
        string? path;
        lock (Lock)
        {
            manifest = _manifest;
            path = _downloadedPath;
        }
        if (manifest == null || path == null)
            return false;
        if (!await VerifyAsync(path, manifest).ConfigureAwait(false))
        {
            lock (Lock)
                _downloadedPath = null;
            Set(AppUpdatePhase.DownloadFailed, manifest.Version);
            return false;
        }
        return TryLaunchDownloaded();
    }

    /// <summary>Starts the downloaded installer elevated; false when there is none or it did not start.</summary>
    public static bool TryLaunchDownloaded()
    {
        string? path;
        lock (Lock)
            path = _downloadedPath;
        if (path == null || !File.Exists(path)
            || Current.Phase is not (AppUpdatePhase.ReadyToInstall or AppUpdatePhase.UacCancelled or AppUpdatePhase.Installing))
            return false;
        var version = Current.RemoteVersion;
        try
        {
            Set(AppUpdatePhase.Installing, version, 1);
            Process.Start(new ProcessStartInfo(path) { UseShellExecute = true, Verb = "runas" });
            return true;
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == 1223)
        {
            // ERROR_CANCELLED: the user said no to the elevation prompt.
            Set(AppUpdatePhase.UacCancelled, version, 1);
            return false;
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("AppUpdate: launch installer", ex);
            Set(AppUpdatePhase.ReadyToInstall, version, 1);
            return false;
        }
    }
}
