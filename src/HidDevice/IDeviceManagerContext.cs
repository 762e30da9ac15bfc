/*
 * Declares the shared services a HID device manager offers its collaborators: device index
 * allocation, the set of verified device paths, layout cache and watch timer refresh, and checks
 * for USB devices. It also publishes touch frames, eraser hulls and shortcut keys, each tagged
 * with the index of the device that sent it.
 */
using System.Collections.Generic;

namespace CalmeFen.HidDevice;

internal interface IDeviceManagerContext
{
    int ContactIdStride { get; }

    bool IsDisposed { get; }

    int AllocateDeviceIndex();

    void AddVerifiedPath(string path);

    void RemoveVerifiedPath(string path);

    bool IsVerifiedPath(string path);

    void ReplaceVerifiedPaths(IEnumerable<string> paths);

    void InvalidateLayoutCache(string? reason = null);

    void NotifyDeviceListChanged(string? reason = null);

    void SyncDeviceWatchTimer();

    bool HasUsbProjectingSameChecksum(ushort checksum);

    bool HasAnyUsbTouchDevice();

    void PublishFrameReceived(int deviceIndex, HidTouchFrame frame);

    void PublishEraserHullReceived(int deviceIndex, HidEraserHullFrame hull);

    void PublishShortcutKeyReceived(int deviceIndex, int keyIndex);
}
