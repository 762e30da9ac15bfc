/*
 * Runs a dedicated background STA thread with a WPF Dispatcher loop and marshals BLE work onto it.
 * Start blocks until that thread has created its dispatcher and installed a
 * DispatcherSynchronizationContext, so awaits inside posted async work resume on the same thread.
 * Post and PostFireAndForget queue work without waiting and simply return if the host is not
 * started or is disposed. RunSync and TryRunSync block the caller up to a timeout and rethrow the
 * work's exception. Shutdown stops the loop and joins the thread, and Dispose calls it once before
 * freeing the ready event.
 */
using System.Threading;
using System.Windows.Threading;

namespace CalmeFen.HidDevice;

/// <summary>
/// 將整個 WinRT GATT / DeviceWatcher 生命週期固定在 STA 專用執行緒（unpackaged desktop）。
/// 所有 BLE API 經 Dispatcher.BeginInvoke 進入此執行緒；呼叫端不再依賴 MTA 背景執行緒。
/// </summary>
internal sealed class BleWinRtStaHost : IDisposable
{
    private Thread? _thread;
    private Dispatcher? _dispatcher;
    private readonly ManualResetEventSlim _ready = new(false);
    private bool _disposed;

    public bool IsStarted => _dispatcher != null;

    public void Start()
    {
        if (_dispatcher != null)
            return;

        _thread = new Thread(StaThreadMain)
        {
            Name = "BleWinRtSta",
            IsBackground = true,
            Priority = ThreadPriority.BelowNormal,
        };
        _thread.SetApartmentState(ApartmentState.STA);
        _thread.Start();
        // Waits until StaThreadMain has published _dispatcher, so IsStarted and the Post methods
        // see it as soon as Start returns.
        _ready.Wait();
    }

    private void StaThreadMain()
    {
        // Installing the context before Dispatcher.Run lets awaits inside posted work continue on
        // this STA thread.
        SynchronizationContext.SetSynchronizationContext(
            new DispatcherSynchronizationContext(Dispatcher.CurrentDispatcher));
        _dispatcher = Dispatcher.CurrentDispatcher;
        _ready.Set();
        Dispatcher.Run();
    }

    /// <summary>佇列執行工作（呼叫端不等待）。</summary>
    public void Post(Action work)
    {
        var d = _dispatcher;
        if (d == null || _disposed)
            return;
        d.BeginInvoke(DispatcherPriority.Normal, work);
    }

    /// <summary>佇列執行 async 工作但不等待完成（例如 RequestDeviceAsync）。</summary>
    public void PostFireAndForget(Func<Task> work, Action<Exception>? onError = null)
    {
        var d = _dispatcher;
        if (d == null || _disposed)
            return;
        // Background priority lets Normal-priority items from Post and RunSync that are already
        // queued run first.
        d.BeginInvoke(DispatcherPriority.Background, () => RunPostedAsync(work, onError));
    }

    private static async Task RunPostedAsync(Func<Task> work, Action<Exception>? onError)
    {
        try
        {
            // ConfigureAwait(true) keeps continuations on the STA thread through the installed
            // context; an exception goes to onError, or is dropped when onError is null.
            await work().ConfigureAwait(true);
        }
        catch (Exception ex)
        {
            onError?.Invoke(ex);
        }
    }

    /// <summary>在 STA 執行並等待結果（阻塞呼叫端）。</summary>
    public T RunSync<T>(Func<T> func, int timeoutMs)
    {
        if (!TryRunSync(func, timeoutMs, out var result))
            throw new TimeoutException("BleWinRtStaHost invoke timed out");
        return result;
    }

    public bool TryRunSync<T>(Func<T> func, int timeoutMs, out T result)
    {
        result = default!;
        var d = _dispatcher ?? throw new InvalidOperationException("BleWinRtStaHost not started");

        // A call made on the STA thread itself runs inline, because queuing and then blocking
        // would stop the dispatcher from ever running the item.
        if (d.CheckAccess())
        {
            result = func();
            return true;
        }

        T? localResult = default;
        Exception? error = null;
        using var wait = new ManualResetEventSlim(false);

        d.BeginInvoke(DispatcherPriority.Normal, () =>
        {
            try
            {
                localResult = func();
            }
            catch (Exception ex)
            {
                error = ex;
            }
            finally
            {
                wait.Set();
            }
        });

        // On timeout the queued item is not withdrawn, so func may still run later and its result
        // is discarded.
        if (!wait.Wait(timeoutMs))
            return false;

        // An exception thrown by func on the STA thread surfaces here on the calling thread.
        if (error != null)
            throw error;

        result = localResult!;
        return true;
    }

    public void RunSync(Action action, int timeoutMs) =>
        RunSync<bool>(() =>
        {
            action();
            return true;
        }, timeoutMs);

    public bool TryRunSync(Action action, int timeoutMs) =>
        TryRunSync<bool>(
            () =>
            {
                action();
                return true;
            },
            timeoutMs,
            out _);

    public void Shutdown(int joinMs = 4000)
    {
        if (_disposed)
            return;
        var d = _dispatcher;
        // On the dispatcher thread the shutdown is synchronous; from any other thread it is queued
        // at Send priority, ahead of pending work.
        if (d != null && d.CheckAccess())
            d.InvokeShutdown();
        else if (d != null)
            d.BeginInvokeShutdown(DispatcherPriority.Send);
        // Join gives up after joinMs even if the thread is still running.
        _thread?.Join(joinMs);
    }

    public void Dispose()
    {
        if (_disposed)
            return;
        // Shutdown does nothing once the host is disposed, so it runs before the flag is set.
        Shutdown();
        _disposed = true;
        _ready.Dispose();
    }
}
