/*
 * Starts a background STA thread that runs its own WPF Dispatcher loop, and routes work onto it
 * either asynchronously or with a blocking call. The constructor does not return until that thread
 * has published its dispatcher, so the dispatcher field is set from then on. Failures while
 * posting or shutting down are logged and not rethrown.
 */
using System;
using System.Threading;
using System.Windows.Threading;

namespace CalmeFen.Ink
{
    /// <summary>独立 InkPreview STA 线程上的 Dispatcher（高优先级墨迹预览）。</summary>
    public sealed class InkPreviewDispatcherManager : IDisposable
    {
        private Dispatcher _inkingDispatcher;
        private bool _disposed;
        /// <summary>
        /// Used only once, as a signal for starting up, and disposed as soon as the constructor has
        /// waited on it.
        /// </summary>
        private readonly ManualResetEventSlim _started = new ManualResetEventSlim(false);

        public InkPreviewDispatcherManager()
        {
            Thread thread = new Thread(InkThreadProc)
            {
                IsBackground = true,
                Name = "InkPreview"
            };
            thread.SetApartmentState(ApartmentState.STA);
            thread.Start();
            // Blocks until InkThreadProc has stored the dispatcher, so callers never see
            // _inkingDispatcher as null after construction.
            _started.Wait();
            _started.Dispose();
        }

        private void InkThreadProc()
        {
            _inkingDispatcher = Dispatcher.CurrentDispatcher;
            _started.Set();
            // Processes frames on this thread until shutdown is requested.
            Dispatcher.Run();
        }

        public Dispatcher InkDispatcher
        {
            get
            {
                if (_inkingDispatcher == null)
                    throw new InvalidOperationException("Ink dispatcher not started.");
                return _inkingDispatcher;
            }
        }

        /// <summary>
        /// The default priority, Send, is the highest. After Dispose or once shutdown has begun,
        /// the call quietly does nothing.
        /// </summary>
        public void BeginInvokeInk(Action action, DispatcherPriority priority = DispatcherPriority.Send)
        {
            if (_disposed || _inkingDispatcher == null)
                return;
            if (_inkingDispatcher.HasShutdownStarted || _inkingDispatcher.HasShutdownFinished)
                return;
            try
            {
                _inkingDispatcher.BeginInvoke(action, priority);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: PreviewDispatcher BeginInvokeInk", ex);
            }
        }

        /// <summary>阻塞等待 action 在 InkPreview 线程执行完毕（UI→墨迹同步用）。</summary>
        public void InvokeInkSync(Action action)
        {
            if (action == null)
                return;
            Dispatcher d = _inkingDispatcher;
            if (d == null || d.HasShutdownFinished)
                return;
            try
            {
                // Runs inline when already on the ink thread. Otherwise it blocks the caller until
                // the action has finished there.
                if (d.CheckAccess())
                    action();
                else
                    d.Invoke(action, DispatcherPriority.Send);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: PreviewDispatcher InvokeInkSync", ex);
            }
        }

        public void Dispose()
        {
            if (_disposed)
                return;
            _disposed = true;
            if (_inkingDispatcher == null)
                return;
            try
            {
                // Shutdown is queued at Background priority, so work already queued at higher
                // priority runs before the loop stops. Dispose does not wait for the thread to
                // exit.
                if (!_inkingDispatcher.HasShutdownStarted && !_inkingDispatcher.HasShutdownFinished)
                    _inkingDispatcher.BeginInvokeShutdown(DispatcherPriority.Background);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Ink: PreviewDispatcher shutdown", ex);
            }
        }
    }
}
