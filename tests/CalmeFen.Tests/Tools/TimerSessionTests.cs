/*
 * Runs TimerSession through its countdown and stopwatch states in real time. The tests set the
 * duration with the adjusters, then start, pause, resume, finish and reset the timer. They also
 * check which actions are blocked in each state. The waits use events with generous timeouts, and
 * the fixed sleeps only give the clock time to move or prove that a paused clock stands still.
 */
using CalmeFen.Timing;

namespace CalmeFen.Tests.Tools;

public class TimerSessionTests
{
    [Fact]
    public void CountdownRunsPausesResumesAndFinishes()
    {
        var session = new TimerSession();
        session.SetMode(TimerMode.Countdown);
        // Subtracting the current whole seconds and adding one sets the duration to 1 s whatever
        // the default was. With a default of 300 s, the step is −299.
        session.AdjustSeconds(-(int)session.DisplayTime.TotalSeconds + 1);
        Assert.Equal(TimeSpan.FromSeconds(1), session.SetDuration);

        session.Start();
        Assert.Equal(TimerRunState.Running, session.RunState);
        // The adjusters are locked while the timer runs.
        Assert.False(session.CanAdjust);
        session.Pause();
        Assert.Equal(TimerRunState.Paused, session.RunState);
        var pausedAt = session.DisplayTime;
        Thread.Sleep(150);
        // After 150 ms paused, the displayed time has not moved.
        Assert.Equal(pausedAt, session.DisplayTime);

        var finished = new ManualResetEventSlim();
        // The handler is subscribed before the resume, so the finish is not missed.
        session.StateChanged += () => { if (session.IsCountdownFinished) finished.Set(); };
        session.TogglePlayPause();
        Assert.True(finished.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(TimeSpan.Zero, session.DisplayTime);

        // A finished countdown stays paused (fullscreen still allowed) and ignores play/pause;
        // Start runs it again from the full duration.
        Assert.Equal(TimerRunState.Paused, session.RunState);
        Assert.True(session.CanEnterFullscreen);
        session.TogglePlayPause();
        Assert.Equal(TimerRunState.Paused, session.RunState);
        // Start runs a finished countdown again from the full 1 s.
        session.Start();
        Assert.Equal(TimerRunState.Running, session.RunState);
        Assert.False(session.IsCountdownFinished);
        Assert.Equal(TimeSpan.FromSeconds(1), session.DisplayTime);
        session.Reset();
        Assert.Equal(TimerRunState.Idle, session.RunState);
    }

    [Fact]
    public void AdjustersCarryClampAndAreLockedWhileRunning()
    {
        var session = new TimerSession();
        // The same step sets 119 s, which is 1:59.
        session.AdjustSeconds(-(int)session.DisplayTime.TotalSeconds + 119);
        Assert.Equal(new TimeSpan(0, 1, 59), session.DisplayTime);

        // Minutes and seconds carry across fields; digit steps clamp each field instead.
        session.AdjustMinutes(1);
        Assert.Equal(new TimeSpan(0, 2, 59), session.DisplayTime);
        session.AdjustSeconds(1);
        // Adding one second to 2:59 carries over to 3:00.
        Assert.Equal(new TimeSpan(0, 3, 0), session.DisplayTime);
        session.AdjustMinuteTens(6);
        // A tens step of 6 adds 60 minutes to 3:00, and the minutes are held at 59 rather than
        // carried into hours.
        Assert.Equal(new TimeSpan(0, 59, 0), session.DisplayTime);
        session.AdjustSeconds(-100000);
        // A large negative step stops at zero.
        Assert.Equal(TimeSpan.Zero, session.DisplayTime);
        // Past 23 hours the adjusters read whole hours: three hour-tens steps make 30 h, and the
        // minute digit and the carrying minutes keep them.
        session.AdjustHourTens(1);
        session.AdjustHourTens(1);
        session.AdjustHourTens(1);
        session.AdjustMinuteOnes(1);
        // Three hour-tens steps make 30 h, and one minute step gives 30:01:00.
        Assert.Equal(new TimeSpan(30, 1, 0), session.DisplayTime);
        session.AdjustMinutes(59);
        // Adding 59 minutes to 30:01 carries over to 31:00.
        Assert.Equal(new TimeSpan(31, 0, 0), session.DisplayTime);
        session.AdjustHours(200);
        // Adding 200 hours stops at 99 h.
        Assert.Equal(TimeSpan.FromHours(99), session.DisplayTime);
        session.AdjustSeconds(100000000);
        Assert.Equal(new TimeSpan(99, 59, 59), session.SetDuration);

        session.Start();
        session.AdjustHours(-5);
        // An adjustment made while the timer runs is ignored. Reset then shows the set duration
        // again.
        Assert.Equal(new TimeSpan(99, 59, 59), session.SetDuration);
        session.Reset();
        Assert.Equal(new TimeSpan(99, 59, 59), session.DisplayTime);
    }

    [Fact]
    public void StopwatchCountsUpAcrossPauseAndStopAndClearKeepsTheDuration()
    {
        var session = new TimerSession();
        // Sets a 42 s countdown before switching to the stopwatch.
        session.AdjustSeconds(-(int)session.DisplayTime.TotalSeconds + 42);
        session.SetMode(TimerMode.Stopwatch);
        Assert.Equal(TimeSpan.Zero, session.DisplayTime);
        Assert.False(session.CanAdjust);

        var oneSecond = new ManualResetEventSlim();
        session.TimeChanged += () => { if (session.DisplayTime >= TimeSpan.FromSeconds(1)) oneSecond.Set(); };
        session.Start();
        Thread.Sleep(600);
        session.Pause();
        var banked = session.GetElapsed();
        // The time banked at the pause is at least 500 ms of the 600 ms slept.
        Assert.True(banked >= TimeSpan.FromMilliseconds(500));
        session.Start();
        Assert.True(oneSecond.Wait(TimeSpan.FromSeconds(5)));
        // Resuming adds to the banked time instead of starting from zero.
        Assert.True(session.GetElapsed() > banked);
        Assert.False(session.IsCountdownFinished);

        session.StopAndClear();
        Assert.Equal(TimerMode.Countdown, session.Mode);
        Assert.Equal(TimerRunState.Idle, session.RunState);
        // A new session starts at 42 s, which shows that StopAndClear kept the countdown duration
        // beyond this instance.
        Assert.Equal(TimeSpan.FromSeconds(42), new TimerSession().DisplayTime);
    }
}
