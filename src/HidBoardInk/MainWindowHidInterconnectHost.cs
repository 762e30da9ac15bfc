/*
 * Bridges the shared HID DeviceManager, whose events fire on background threads, to the WPF UI
 * thread. Touch frames are first checked for a pending one-shot touch-detect callback and for the
 * board lock, then offered to a background handler. Frames that still need UI work go into a
 * concurrent queue, and one flush at a time is posted to the dispatcher at Input priority to drain
 * it. Other device events are each posted straight to the dispatcher. The constructor subscribes
 * to the manager; Dispose unsubscribes and disposes it.
 */
using System;
using System.Threading;
using System.Windows.Threading;
using CalmeFen.HidDevice;

namespace CalmeFen.HidBoardInk;

/// <summary>
/// Connects the HID device manager to the main window: device events arrive on background
/// threads and are marshaled to the UI dispatcher, with touch frames batched per flush.
/// </summary>
public sealed class MainWindowHidInterconnectHost : IDisposable
{
    private readonly Dispatcher _dispatcher;
    private readonly Func<bool> _isBoardLocked;
    /// <summary>
    /// Returns null when the frame is fully handled on the background thread, or a frame to forward
    /// to the UI.
    /// </summary>
    private readonly Func<int, HidTouchFrame, HidTouchFrame?> _tryHandleTouchFrameOnBackground;
    private readonly Action<int, HidTouchFrame> _processTouchFrameOnUi;
    private readonly Action<string> _onDeviceListChangedOnUi;
    private readonly Action<int, int> _onShortcutKeyOnUi;
    private readonly Action<int, HidEraserHullFrame> _onEraserHullOnUi;

    private readonly System.Collections.Concurrent.ConcurrentQueue<(int devIdx, HidTouchFrame frame)> _pendingFrames = new();
    private int _pendingCount;
    /// <summary>
    /// Set to 1 while a flush is queued or running and to 0 otherwise, so at most one flush is
    /// pending.
    /// </summary>
    private int _uiFlushPosted;

    public DeviceManager Manager { get; }
    /// <summary>
    /// One-shot hook: the first UI-flushed frame with active contacts invokes it and clears it.
    /// </summary>
    private Action<int>? _touchDetectCallback;

    public MainWindowHidInterconnectHost(
        Dispatcher dispatcher,
        Func<bool> isBoardLocked,
        Func<int, HidTouchFrame, HidTouchFrame?> tryHandleTouchFrameOnBackground,
        Action<int, HidTouchFrame> processTouchFrameOnUi,
        Action<string> onDeviceListChangedOnUi,
        Action<int, int> onShortcutKeyOnUi,
        Action<int, HidEraserHullFrame> onEraserHullOnUi)
    {
        _dispatcher = dispatcher ?? throw new ArgumentNullException(nameof(dispatcher));
        _isBoardLocked = isBoardLocked ?? throw new ArgumentNullException(nameof(isBoardLocked));
        _tryHandleTouchFrameOnBackground = tryHandleTouchFrameOnBackground ?? throw new ArgumentNullException(nameof(tryHandleTouchFrameOnBackground));
        _processTouchFrameOnUi = processTouchFrameOnUi ?? throw new ArgumentNullException(nameof(processTouchFrameOnUi));
        _onDeviceListChangedOnUi = onDeviceListChangedOnUi ?? throw new ArgumentNullException(nameof(onDeviceListChangedOnUi));
        _onShortcutKeyOnUi = onShortcutKeyOnUi ?? throw new ArgumentNullException(nameof(onShortcutKeyOnUi));
        _onEraserHullOnUi = onEraserHullOnUi ?? throw new ArgumentNullException(nameof(onEraserHullOnUi));

        Manager = DeviceManager.Instance;
        Manager.FrameReceived += OnFrameReceivedBackground;
        Manager.DeviceListChanged += OnDeviceListChangedBackground;
        Manager.ShortcutKeyReceived += OnShortcutKeyBackground;
        Manager.EraserHullReceived += OnEraserHullBackground;
    }

    public void StartScanning(int intervalMs = DeviceManager.DeviceWatchIntervalMs) => Manager.StartScanning(intervalMs);

    public void SetTouchDetectCallback(Action<int>? callback) => _touchDetectCallback = callback;

    // ---------------- background → UI marshaling ----------------

    private void OnFrameReceivedBackground(int deviceIndex, HidTouchFrame frame)
    {
        // While detection is armed, frames with contacts skip the lock check and background
        // handler, so detection still works on a locked board.
        if (_touchDetectCallback is not null && frame.ActiveCount > 0)
        {
            EnqueueForUi(deviceIndex, frame);
            return;
        }

        if (_isBoardLocked()) return;

        HidTouchFrame? backgroundFrame;
        try { backgroundFrame = _tryHandleTouchFrameOnBackground(deviceIndex, frame); }
        catch (Exception ex)
        {
            // If the background handler throws, the raw frame goes to the UI instead so the input
            // is not lost.
            CrashLogger.LogException($"HID: TryHandleTouchFrameOnBackground devIdx={deviceIndex}", ex);
            EnqueueForUi(deviceIndex, frame);
            return;
        }

        if (backgroundFrame.HasValue)
            EnqueueForUi(deviceIndex, backgroundFrame.Value);
    }

    private void EnqueueForUi(int deviceIndex, HidTouchFrame frame)
    {
        _pendingFrames.Enqueue((deviceIndex, frame));
        Interlocked.Increment(ref _pendingCount);
        // Only the caller that flips 0 to 1 posts a flush. For example, if three frames arrive
        // before the UI runs, the first posts and the other two only enqueue; one flush drains all
        // three.
        if (Interlocked.CompareExchange(ref _uiFlushPosted, 1, 0) != 0)
            return;
        _dispatcher.BeginInvoke(DispatcherPriority.Input, FlushPendingFramesOnUiThread);
    }

    private void FlushPendingFramesOnUiThread()
    {
        try
        {
            while (_pendingFrames.TryDequeue(out var item))
            {
                Interlocked.Decrement(ref _pendingCount);
                // The callback is copied and cleared before it is invoked, so it runs once, and
                // the frame that triggered it is not processed further.
                if (_touchDetectCallback is not null && item.frame.ActiveCount > 0)
                {
                    var cb = _touchDetectCallback;
                    _touchDetectCallback = null;
                    try { cb(item.devIdx); } catch (Exception ex)
                    {
                        CrashLogger.LogException("HID: TouchDetect UI callback", ex);
                    }
                    continue;
                }

                // The lock is checked again because it may change between enqueue and flush;
                // frames are dropped while locked.
                if (_isBoardLocked()) continue;

                // Each frame's failure is logged on its own so the remaining queued frames are
                // still drained.
                try { _processTouchFrameOnUi(item.devIdx, item.frame); }
                catch (Exception ex)
                {
                    CrashLogger.LogException($"HID: ProcessTouchFrameOnUi devIdx={item.devIdx}", ex);
                }
            }
        }
        finally
        {
            // Reset in finally so later enqueues can post a new flush.
            Interlocked.Exchange(ref _uiFlushPosted, 0);
        }
        // A frame enqueued after the last dequeue but before the reset saw the flag still set and
        // posted nothing; this check posts a flush for it.
        if (!_pendingFrames.IsEmpty && Interlocked.CompareExchange(ref _uiFlushPosted, 1, 0) == 0)
            _dispatcher.BeginInvoke(DispatcherPriority.Input, FlushPendingFramesOnUiThread);
    }

    /// <summary>
    /// These events are not batched; each is posted at the dispatcher's default priority.
    /// </summary>
    private void OnDeviceListChangedBackground(string reason)
        => _dispatcher.BeginInvoke(() => _onDeviceListChangedOnUi(reason));

    private void OnShortcutKeyBackground(int deviceIndex, int keyIndex)
        => _dispatcher.BeginInvoke(() => _onShortcutKeyOnUi(deviceIndex, keyIndex));

    private void OnEraserHullBackground(int deviceIndex, HidEraserHullFrame hull)
        => _dispatcher.BeginInvoke(() => _onEraserHullOnUi(deviceIndex, hull));

    public void Dispose()
    {
        // Repeat calls do nothing.
        if (_disposed) return;
        _disposed = true;
        Manager.FrameReceived -= OnFrameReceivedBackground;
        Manager.DeviceListChanged -= OnDeviceListChangedBackground;
        Manager.ShortcutKeyReceived -= OnShortcutKeyBackground;
        Manager.EraserHullReceived -= OnEraserHullBackground;
        Manager.Dispose();
    }

    private bool _disposed;
}
