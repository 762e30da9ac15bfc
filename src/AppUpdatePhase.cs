/*
 * Phases of the app update flow, including check, download and UAC-cancel failures.
 */
namespace CalmeFen;

internal enum AppUpdatePhase
{
    Idle,
    Checking,
    UpToDate,
    Available,
    Downloading,
    CheckFailed,
    DownloadFailed,
    UacCancelled,
    ReadyToInstall,
    Installing,
}
