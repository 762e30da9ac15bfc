/*
 * Runs one screen recording at a time using a set of flags. _screenRecordingStarting is set while
 * the recorder is being created on the dispatcher. _screenRecorder is set while recording is live.
 * _screenRecordingStopRequested is set from the stop request until completion. The save-prompt
 * gate blocks toggles until the prompt has been handled. ToggleFromUserOrHid either starts
 * recording through ScreenRecordingRunner, which calls back OnRecordingStarted, or requests a stop
 * once the minimum duration has passed. Completion arrives through the recorder's events, or
 * through a five-second fallback if they don't come, and both paths end in FinishSession.
 * FinishSession clears state, hides the indicator, disposes the recorder on the thread pool, and
 * then either shows the saved prompt or releases the exit waiter.
 */
using System;
using System.Threading.Tasks;
using System.Windows.Threading;

namespace CalmeFen.Recording;

/// <summary>
/// Owns ScreenRecorderLib lifecycle for the main window (start, stop, indicator, save-prompt gating).
/// Duplicate <see cref="ScreenRecorderLib.Recorder.OnRecordingComplete"/> events for the same session are ignored
/// because the controller clears its recorder reference on first completion.
/// </summary>
internal sealed class RecordingSession
{
    private readonly IRecordingSessionChrome _chrome;
    private object? _screenRecorder;
    private string? _screenRecordingFilePath;
    private bool _screenRecordingStopRequested;
    /// <summary>
    /// Set by RequestStop. Outside exit, ShowSavedPromptOnce consumes it, so the saved prompt
    /// appears at most once per stop.
    /// </summary>
    private bool _pendingRecordSavedPrompt;
    /// <summary>
    /// Makes ToggleFromUserOrHid ignore input from the moment a stop is requested until the saved
    /// or failed prompt path has run.
    /// </summary>
    private bool _screenRecordingSavePromptGate;
    private bool _screenRecordingStarting;
    /// <summary>
    /// Environment.TickCount64 recorded in OnRecordingStarted and read by CanStopNow.
    /// </summary>
    private long _recordingSessionStartedTick64;

    /// <summary>True while exit is waiting for this session to finish stopping and finalizing the file.</summary>
    private bool _stoppingRecordingForExit;

    /// <summary>
    /// A failure message captured during exit. In the exit flow, ShowSavedPromptOnce shows it
    /// instead of the saved prompt.
    /// </summary>
    private string? _recordingExitError;

    /// <summary>
    /// Created for each exit call and completed by SignalExitEnded when FinishSession runs during
    /// exit.
    /// </summary>
    private System.Threading.Tasks.TaskCompletionSource? _recordingSessionEndedTcs;

    /// <summary>
    /// A user stop is ignored until 2000 ms after start. If no completion event arrives within 5000
    /// ms of a stop, the fallback finalizes it.
    /// </summary>
    private const int RecordingMinDurationBeforeStopMs = 2000;
    private const int RecordingStopCompleteFallbackMs = 5000;

    public RecordingSession(IRecordingSessionChrome chrome)
    {
        _chrome = chrome;
    }

    public async Task StopAndFinalizeForExitAsync()
    {
        if (!IsActive)
            return;

        _stoppingRecordingForExit = true;
        _recordingExitError = null;
        // RunContinuationsAsynchronously keeps the awaiting exit code from running inline inside
        // SignalExitEnded, which is called from the middle of FinishSession.
        _recordingSessionEndedTcs = new System.Threading.Tasks.TaskCompletionSource(
            System.Threading.Tasks.TaskCreationOptions.RunContinuationsAsynchronously);

        try
        {
            // While a start is still in flight, polls every 50 ms for up to 2500 ms waiting for
            // OnRecordingStarted, so there is a recorder to stop. ConfigureAwait(true) keeps these
            // checks on the calling context.
            if (_screenRecordingStarting && _screenRecorder == null)
            {
                const int pollMs = 50;
                long deadline = Environment.TickCount64 + RecordingMinDurationBeforeStopMs + 500;
                while (Environment.TickCount64 < deadline && _screenRecordingStarting && _screenRecorder == null)
                    await Task.Delay(pollMs).ConfigureAwait(true);
            }

            // forExit skips the minimum-duration check.
            if (_screenRecorder != null && !_screenRecordingStopRequested)
                RequestStop(forExit: true);

            // Waits up to 6000 ms, one second past the stop fallback, for FinishSession to signal.
            // On timeout it finalizes directly if a recorder is still held.
            if (_screenRecordingStopRequested || _screenRecorder != null)
            {
                try
                {
                    await _recordingSessionEndedTcs.Task.WaitAsync(TimeSpan.FromMilliseconds(6000));
                }
                catch (TimeoutException)
                {
                    if (_screenRecorder != null)
                        FinalizeStopIfStillPending(_screenRecorder);
                }
            }

            // In exit flow this shows the stored exit error if there is one, otherwise the saved
            // path.
            ShowSavedPromptOnce(exitFlow: true);
        }
        finally
        {
            // Reset in finally so a later session starts without exit state, even if the wait
            // threw.
            _stoppingRecordingForExit = false;
            _recordingSessionEndedTcs = null;
            _screenRecordingSavePromptGate = false;
            _screenRecordingStopRequested = false;
        }
    }

    public object? RecorderObject => _screenRecorder;

    /// <summary>True while the recorder is starting, live, or waiting for stop-complete with save prompt pending.</summary>
    public bool IsActive => _screenRecorder != null || _screenRecordingStarting || _screenRecordingStopRequested;

    /// <summary>
    /// Main window closed: detaches the recorder and stops/disposes it in the background
    /// without waiting for a save prompt.
    /// </summary>
    public void DetachAndDisposeOnWindowClosed()
    {
        // The field is cleared first, so a completion event that arrives later fails the
        // ReferenceEquals check in OnScreenRecordingComplete and does nothing.
        object? recorder = _screenRecorder;
        _screenRecorder = null;
        if (recorder == null)
            return;

        // Stop and dispose run on a thread-pool thread so closing the window isn't held up. Events
        // are unhooked only after Stop.
        Task.Run(() =>
        {
            try
            {
                StopRecorderInstance(recorder);
            }
            catch (Exception ex)
            {
                CrashLogger.LogException("Record: Close Stop on exit", ex);
            }

            UnhookRecorderEvents(recorder);
            if (recorder is IDisposable d)
            {
                try
                {
                    d.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("Record: Close Dispose on exit", ex);
                }
            }
        });
    }

    public void ToggleFromUserOrHid()
    {
        // Toggles are ignored while a prompt is pending, a stop is under way or a start is in
        // flight. A live recording that hasn't reached the minimum duration also ignores the
        // toggle.
        if (_screenRecordingSavePromptGate)
            return;

        if (_screenRecordingStopRequested)
            return;

        if (_screenRecordingStarting)
            return;

        if (_screenRecorder != null)
        {
            if (!CanStopNow())
                return;
            RequestStop();
            return;
        }

        Start();
    }

    public void OnRecordingStarted(object recorder, string path)
    {
        // Runs on the dispatcher inside Start's queued action, right after Record succeeds.
        // Setting _screenRecorder here lets Start's finally see the recorder as adopted.
        _screenRecordingStarting = false;
        _recordingSessionStartedTick64 = Environment.TickCount64;
        _screenRecorder = recorder;
        _screenRecordingFilePath = path;
        _screenRecordingStopRequested = false;
        _pendingRecordSavedPrompt = false;

        _chrome.Dispatcher.BeginInvoke(new Action(() =>
        {
            _chrome.SetToolbarSelected(true);
            _chrome.PrepareIndicator();
            _chrome.ShowIndicator();
        }));
    }

    internal void OnScreenRecordingComplete(object? sender, ScreenRecorderLib.RecordingCompleteEventArgs e)
    {
        // Falls back to the current recorder when the event has no sender.
        object? recorder = sender ?? _screenRecorder;
        if (recorder == null)
            return;

        _chrome.Dispatcher.BeginInvoke(new Action(() =>
        {
            // Checked on the dispatcher thread, so a completion for a recorder that is no longer
            // current (already finished by the fallback or detached) is dropped.
            if (!ReferenceEquals(_screenRecorder, recorder))
                return;

            FinishSession(showSavedPrompt: true, recorderToDispose: recorder);
        }));
    }

    internal void OnScreenRecordingFailed(object? sender, ScreenRecorderLib.RecordingFailedEventArgs e)
    {
        // Outside exit, a failure cancels any pending saved prompt.
        if (!_stoppingRecordingForExit)
            _pendingRecordSavedPrompt = false;

        CrashLogger.Log($"Record failed: {e.Error}");
        object? recorder = sender ?? _screenRecorder;
        _chrome.Dispatcher.BeginInvoke(new Action(() =>
        {
            // A failure from a recorder that is no longer current only disposes it. Otherwise the
            // session ends without a saved prompt. During exit, the message is stored as
            // _recordingExitError through SignalExitEnded.
            if (recorder != null && !ReferenceEquals(_screenRecorder, recorder))
                QueueRecorderDispose(recorder);
            else
                FinishSession(showSavedPrompt: false, recorderToDispose: recorder, failureMessage: e.Error);

            // During exit the message is shown later by ShowSavedPromptOnce, so it isn't shown
            // here as well.
            if (!_stoppingRecordingForExit)
                _chrome.ShowFailPrompt(e.Error, false);
        }));
    }

    /// <summary>
    /// Example: if recording started at tick 10000, a toggle at 11500 is ignored (1500 &lt; 2000),
    /// and one at 12000 stops it.
    /// </summary>
    private bool CanStopNow() =>
        _screenRecorder != null &&
        (Environment.TickCount64 - _recordingSessionStartedTick64) >= RecordingMinDurationBeforeStopMs;

    private void Start()
    {
        if (_screenRecorder != null || _screenRecordingStarting)
            return;

        _screenRecordingStopRequested = false;
        _pendingRecordSavedPrompt = false;
        _screenRecordingSavePromptGate = false;
        // Set before queuing so repeated toggles are ignored until the dispatcher runs the start.
        _screenRecordingStarting = true;

        try
        {
            string outputDir = _chrome.GetOutputDirectory();
            string file = UserFileNaming.WithExtension(".mp4");
            string fullPath = System.IO.Path.Combine(outputDir, file);

            // Recorder creation runs later on the dispatcher. The outer catch covers only building
            // the path and queuing the action.
            _chrome.Dispatcher.BeginInvoke(new Action(() =>
            {
                try
                {
                    ScreenRecordingRunner.Run(fullPath, this);
                }
                catch (Exception ex)
                {
                    _screenRecordingStarting = false;
                    CrashLogger.LogException("Record: StartScreenRecording", ex);
                    _screenRecorder = null;
                    _screenRecordingFilePath = null;
                    _screenRecordingStopRequested = false;
                    _pendingRecordSavedPrompt = false;
                    _screenRecordingSavePromptGate = false;
                    // The second argument tells the prompt whether the message looks like a
                    // failure to load ScreenRecorderLib.
                    _chrome.ShowFailPrompt(ex.Message, IsScreenRecorderLibLoadFailure(ex));
                }
                finally
                {
                    // If Run returned without adopting a recorder, the starting flag is cleared so
                    // IsActive doesn't stay true.
                    if (_screenRecorder == null)
                        _screenRecordingStarting = false;
                }
            }));
        }
        catch (Exception ex)
        {
            _screenRecordingStarting = false;
            CrashLogger.LogException("Record: StartScreenRecording dispatch", ex);
            _screenRecorder = null;
            _screenRecordingFilePath = null;
            _screenRecordingStopRequested = false;
            _pendingRecordSavedPrompt = false;
            _screenRecordingSavePromptGate = false;
            _chrome.ShowFailPrompt(ex.Message, false);
        }
    }

    private void RequestStop(bool forExit = false)
    {
        if (_screenRecorder is null || _screenRecordingStopRequested)
            return;

        // User toggles must not stop too early; the exit path may bypass the minimum duration.
        if (!forExit && !CanStopNow())
            return;

        // All three flags are raised before Stop, so completion events, the toggle gate and the
        // exit waiter all see a stop in progress.
        _screenRecordingStopRequested = true;
        _pendingRecordSavedPrompt = true;
        _screenRecordingSavePromptGate = true;

        _chrome.HideIndicator();
        _chrome.SetToolbarSelected(false);

        object recorder = _screenRecorder;
        try
        {
            StopRecorderInstance(recorder);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException(forExit ? "Record: Stop for exit" : "Record: Stop", ex);
        }

        // Scheduled even when Stop threw, so a stuck stop still reaches FinalizeStopIfStillPending
        // after 5000 ms.
        ScheduleStopFallback(recorder);
    }

    private void ScheduleStopFallback(object recorder)
    {
        // The delay runs on the thread pool. Finalization is marshalled back to the dispatcher,
        // where the state fields are read and written.
        _ = Task.Run(async () =>
        {
            await Task.Delay(RecordingStopCompleteFallbackMs).ConfigureAwait(false);
            await _chrome.Dispatcher.InvokeAsync(() =>
            {
                FinalizeStopIfStillPending(recorder);
            });
        });
    }

    private void FinalizeStopIfStillPending(object recorder)
    {
        // Does nothing once normal completion has finished the session (recorder cleared), when a
        // different recorder is current, or when no stop is pending.
        if (!ReferenceEquals(_screenRecorder, recorder) || !_screenRecordingStopRequested)
            return;

        CrashLogger.Log("Record: stop fallback (OnRecordingComplete did not arrive in time)");
        try
        {
            StopRecorderInstance(recorder);
        }
        catch (Exception ex)
        {
            CrashLogger.LogException("Record: fallback Stop", ex);
        }

        // Finishes as if completion had arrived, including the saved prompt.
        FinishSession(showSavedPrompt: true, recorderToDispose: recorder);
    }

    private void FinishSession(bool showSavedPrompt, object? recorderToDispose, string? failureMessage = null)
    {
        _screenRecorder = null;
        _screenRecordingStopRequested = false;
        _screenRecordingStarting = false;

        _chrome.HideIndicator();
        _chrome.SetToolbarSelected(false);

        QueueRecorderDispose(recorderToDispose);

        // During exit no prompt is shown here. The exit flow shows it after its await resumes.
        if (_stoppingRecordingForExit)
        {
            SignalExitEnded(failureMessage);
            return;
        }

        if (showSavedPrompt)
            ShowSavedPromptOnce();
        else
        {
            // Without a saved prompt, the pending flag and the gate are cleared so the next toggle
            // is accepted.
            _pendingRecordSavedPrompt = false;
            _screenRecordingSavePromptGate = false;
        }
    }

    private void ShowSavedPromptOnce(bool exitFlow = false)
    {
        if (!exitFlow)
        {
            // Normal flow requires the pending flag set by RequestStop, so a second call only
            // releases the gate.
            if (!_pendingRecordSavedPrompt)
            {
                _screenRecordingSavePromptGate = false;
                return;
            }

            _pendingRecordSavedPrompt = false;
        }
        else
        {
            // Exit flow ignores the pending flag, and a stored exit error replaces the saved
            // prompt.
            _pendingRecordSavedPrompt = false;
            if (_recordingExitError != null)
            {
                _chrome.ShowFailPrompt(_recordingExitError, false);
                _recordingExitError = null;
                _screenRecordingSavePromptGate = false;
                return;
            }
        }

        string path = _screenRecordingFilePath ?? "";
        if (string.IsNullOrEmpty(path))
        {
            _screenRecordingSavePromptGate = false;
            return;
        }

        try
        {
            _chrome.ShowSavedPrompt(path);
        }
        finally
        {
            // The gate is released even if ShowSavedPrompt throws.
            _screenRecordingSavePromptGate = false;
        }
    }

    private void SignalExitEnded(string? error = null)
    {
        // A null or empty error leaves any stored error in place.
        if (!string.IsNullOrEmpty(error))
            _recordingExitError = error;

        // TrySetResult tolerates repeated signals, and the null check covers calls made outside
        // exit.
        _recordingSessionEndedTcs?.TrySetResult();
    }

    private void QueueRecorderDispose(object? recorder)
    {
        if (recorder == null)
            return;

        // Unhooking and disposal run on the thread pool, and dispose errors are only logged.
        _ = Task.Run(() =>
        {
            UnhookRecorderEvents(recorder);
            if (recorder is IDisposable d)
            {
                try
                {
                    d.Dispose();
                }
                catch (Exception ex)
                {
                    CrashLogger.LogException("Record: Dispose", ex);
                }
            }
        });
    }

    private void UnhookRecorderEvents(object recorder)
    {
        // Only ScreenRecorderLib.Recorder instances have handlers to remove; other objects are
        // skipped.
        if (recorder is not ScreenRecorderLib.Recorder rec)
            return;

        try
        {
            rec.OnRecordingComplete -= OnScreenRecordingComplete;
            rec.OnRecordingFailed -= OnScreenRecordingFailed;
        }
        catch (Exception)
        {
        }
    }

    private static void StopRecorderInstance(object recorder)
    {
        if (recorder is ScreenRecorderLib.Recorder rec)
            rec.Stop();
    }

    private static bool IsScreenRecorderLibLoadFailure(Exception ex)
    {
        string m = ex.Message;
        // True only when the message names ScreenRecorderLib and also contains one of the listed
        // module-not-found or assembly-load phrases.
        return m.Contains("ScreenRecorderLib", StringComparison.OrdinalIgnoreCase) &&
               (m.Contains("找不到指定的模块", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("Could not load file or assembly", StringComparison.OrdinalIgnoreCase) ||
                m.Contains("The specified module could not be found", StringComparison.OrdinalIgnoreCase));
    }
}
