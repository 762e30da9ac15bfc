using CalmeFen.Timing;

namespace CalmeFen.Tests.Tools;

public class TimerSessionTests
{
    [Fact]
    public void CountdownRunsPausesResumesAndFinishes()
    {
        var session = new TimerSession();
        session.SetMode(TimerMode.Countdown);
        session.AdjustSeconds(-(int)session.DisplayTime.TotalSeconds + 1);
        Assert.Equal(TimeSpan.FromSeconds(1), session.SetDuration);

        session.Start();
        Assert.Equal(TimerRunState.Running, session.RunState);
        Assert.False(session.CanAdjust);
        session.Pause();
        Assert.Equal(TimerRunState.Paused, session.RunState);
        var pausedAt = session.DisplayTime;
        Thread.Sleep(150);
        Assert.Equal(pausedAt, session.DisplayTime);

        var finished = new ManualResetEventSlim();
        session.StateChanged += () => { if (session.IsCountdownFinished) finished.Set(); };
        session.TogglePlayPause();
        Assert.True(finished.Wait(TimeSpan.FromSeconds(5)));
        Assert.Equal(TimeSpan.Zero, session.DisplayTime);
    }
}
