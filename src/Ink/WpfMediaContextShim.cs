using System.Windows.Media;
using System.Windows.Threading;

namespace CalmeFen.Ink;

/// <summary>
/// Waits for a dispatcher's render pass through public WPF hooks: a frame has been rendered once
/// CompositionTarget.Rendering has fired and the dispatcher has come back to Loaded priority,
/// which runs after the render work of that frame.
/// </summary>
internal static class WpfMediaContextShim
{
    /// <summary>
    /// Runs <paramref name="callback"/> once on <paramref name="dispatcher"/>'s thread, after its
    /// next rendered frame or after <paramref name="timeoutMs"/>, whichever comes first.
    /// </summary>
    public static void SubscribeOneShotRenderCompleteOrTimeout(
        Dispatcher dispatcher,
        Action callback,
        int timeoutMs,
        string tag)
    {
        dispatcher.BeginInvoke(DispatcherPriority.Send, () =>
        {
            var done = false;
            DispatcherTimer? watchdog = null;
            EventHandler? onRendering = null;

            void Fire(string how)
            {
                if (done)
                    return;
                done = true;
                CompositionTarget.Rendering -= onRendering;
                watchdog?.Stop();
                FloatingLineVisualHost.LogWetHandoffHole(tag + " " + how);
                callback();
            }

            onRendering = (_, _) =>
            {
                CompositionTarget.Rendering -= onRendering;
                dispatcher.BeginInvoke(DispatcherPriority.Loaded, () => Fire("render"));
            };
            CompositionTarget.Rendering += onRendering;
            watchdog = new DispatcherTimer(
                TimeSpan.FromMilliseconds(Math.Max(1, timeoutMs)),
                DispatcherPriority.Normal,
                (_, _) => Fire("watchdog"),
                dispatcher);
            watchdog.Start();
        });
    }

    /// <summary>
    /// Posts <paramref name="after"/> on <paramref name="dispatcher"/> behind its pending render
    /// work and then behind context-idle, so the cleared visuals have been pushed first.
    /// </summary>
    public static void FallbackDeferRenderThenContextIdle(Dispatcher dispatcher, Action after)
    {
        dispatcher.BeginInvoke(DispatcherPriority.Render, () =>
            dispatcher.BeginInvoke(DispatcherPriority.ContextIdle, after));
    }
}
