/*
 * A timer with countdown and count-up modes. Elapsed time is the sum of _accumulated, which holds
 * time banked from earlier runs, and the running Stopwatch, both guarded by _timeGate. A
 * background thread started in the constructor checks every 20 ms and, while _pollSessionActive is
 * set, refreshes DisplayTime in whole seconds, finishes a countdown once it passes zero and plays
 * the last-seconds sounds. UI calls change state through Start, Pause, Reset, SetMode and the
 * Adjust methods. TimeChanged and StateChanged fire on whichever thread made the change, including
 * the poll thread. StopAndClear saves the duration into a static field that later sessions start
 * from.
 */
using System;
using System.Diagnostics;
using System.Threading;

namespace CalmeFen.Timing
{
    /// <summary>
    /// 计时器会话（WPF 侧），用高精度 Stopwatch 计时。
    /// </summary>
    public sealed class TimerSession
    {
        /// <summary>
        /// Sounds play for remaining 5 down to 0 seconds; one second earlier, at 6, the sound
        /// player is warmed up instead.
        /// </summary>
        private const int AlertMaxRemainingSeconds = 5;
        private const int AlertWarmUpRemainingSeconds = 6;

        /// <summary>
        /// Shared by all instances: written by StopAndClear and read as the initial duration of
        /// each new session.
        /// </summary>
        private static TimeSpan s_lastCountdownDuration = TimeSpan.FromMinutes(5);

        /// <summary>
        /// Runs for the life of the process; as a background thread it does not keep the process
        /// alive.
        /// </summary>
        private readonly Thread _pollThread;
        /// <summary>
        /// Written by both the UI side and the poll thread, hence volatile.
        /// </summary>
        private volatile bool _pollSessionActive;
        private readonly Stopwatch _stopwatch = new Stopwatch();
        private readonly object _timeGate = new();
        private bool _countdownFinished;
        /// <summary>
        /// The last whole elapsed second already checked for an alert; -1 makes the first check
        /// always differ.
        /// </summary>
        private int _lastAlertElapsedWhole = -1;
        private TimeSpan _accumulated = TimeSpan.Zero;
        private TimeSpan _setDuration = s_lastCountdownDuration;

        public TimerSession()
        {
            DisplayTime = _setDuration;
            _pollThread = new Thread(PollLoop)
            {
                IsBackground = true,
                Name = "TimerSession.Poll"
            };
            _pollThread.Start();
        }

        public TimerMode Mode { get; private set; } = TimerMode.Countdown;
        public TimerRunState RunState { get; private set; } = TimerRunState.Idle;

        public TimeSpan SetDuration => _setDuration;

        public TimeSpan DisplayTime { get; private set; }

        public bool CanAdjust => Mode == TimerMode.Countdown && RunState != TimerRunState.Running;

        public bool CanEnterFullscreen => RunState != TimerRunState.Idle;

        public bool IsCountdownFinished => Mode == TimerMode.Countdown && _countdownFinished;

        public bool IsCountdownUrgent => Mode == TimerMode.Countdown && !_countdownFinished
            && RunState != TimerRunState.Idle && DisplayTime.TotalSeconds <= 10;

        public event Action? TimeChanged;
        public event Action? StateChanged;

        public void SetMode(TimerMode mode)
        {
            if (Mode == mode)
            {
                return;
            }

            // Pause banks any running time first; Reset then clears it and sets DisplayTime for
            // the new mode.
            Pause();
            Mode = mode;
            Reset();
            StateChanged?.Invoke();
        }

        public void AdjustHourTens(int delta)
        {
            if (!CanAdjust) return;
            // Digit steps do not carry: at 00:55:00, AdjustMinuteTens(+1) gives 65 minutes, which
            // clamps to 59, so the result is 00:59:00.
            ApplySetDuration((int)DisplayTime.TotalHours + delta * 10, DisplayTime.Minutes, DisplayTime.Seconds);
        }

        public void AdjustHourOnes(int delta)
        {
            if (!CanAdjust) return;
            ApplySetDuration((int)DisplayTime.TotalHours + delta, DisplayTime.Minutes, DisplayTime.Seconds);
        }

        public void AdjustMinuteTens(int delta)
        {
            if (!CanAdjust) return;
            ApplySetDuration((int)DisplayTime.TotalHours, DisplayTime.Minutes + delta * 10, DisplayTime.Seconds);
        }

        public void AdjustMinuteOnes(int delta)
        {
            if (!CanAdjust) return;
            ApplySetDuration((int)DisplayTime.TotalHours, DisplayTime.Minutes + delta, DisplayTime.Seconds);
        }

        public void AdjustSecondTens(int delta)
        {
            if (!CanAdjust) return;
            ApplySetDuration((int)DisplayTime.TotalHours, DisplayTime.Minutes, DisplayTime.Seconds + delta * 10);
        }

        public void AdjustSecondOnes(int delta)
        {
            if (!CanAdjust) return;
            ApplySetDuration((int)DisplayTime.TotalHours, DisplayTime.Minutes, DisplayTime.Seconds + delta);
        }

        public void AdjustHours(int delta)
        {
            if (!CanAdjust)
            {
                return;
            }

            // Hours clamp to 0–99 before being applied.
            var hh = Clamp((int)DisplayTime.TotalHours + delta, 0, 99);
            ApplySetDuration(hh, DisplayTime.Minutes, DisplayTime.Seconds);
        }

        public void AdjustMinutes(int delta)
        {
            if (!CanAdjust)
            {
                return;
            }

            // Unlike the digit methods this carries: 00:59:30 plus one minute gives a total of 60,
            // so 01:00:30. The cap of 5999 minutes is 99:59.
            var total = (int)DisplayTime.TotalHours * 60 + DisplayTime.Minutes + delta;
            total = Math.Clamp(total, 0, 5999);
            var hh = total / 60;
            var mm = total % 60;
            ApplySetDuration(hh, mm, DisplayTime.Seconds);
        }

        public void AdjustSeconds(int delta)
        {
            if (!CanAdjust)
            {
                return;
            }

            // This also carries: 00:00:59 plus one gives 60, so 00:01:00. The cap of 359999
            // seconds is 99:59:59.
            var total = (int)DisplayTime.TotalSeconds + delta;
            total = Math.Clamp(total, 0, 359999);
            var hh = total / 3600;
            var mm = (total % 3600) / 60;
            var ss = total % 60;
            ApplySetDuration(hh, mm, ss);
        }

        private void ApplySetDuration(int h, int m, int s)
        {
            // Each field is clamped on its own, so the duration never exceeds 99:59:59.
            _setDuration = new TimeSpan(Clamp(h, 0, 99), Clamp(m, 0, 59), Clamp(s, 0, 59));
            DisplayTime = _setDuration;
            _countdownFinished = false;
            // Outside a run, banked time is discarded so the next Start counts from the new
            // duration.
            if (RunState != TimerRunState.Running)
            {
                lock (_timeGate)
                {
                    _accumulated = TimeSpan.Zero;
                }
            }
            if (Mode == TimerMode.Countdown)
            {
                _lastAlertElapsedWhole = -1;
            }
            TimeChanged?.Invoke();
        }

        public void TogglePlayPause()
        {
            // A finished countdown ignores play/pause; it restarts only through Start or after an
            // adjustment or Reset.
            if (Mode == TimerMode.Countdown && _countdownFinished)
            {
                return;
            }

            if (RunState == TimerRunState.Running)
            {
                Pause();
            }
            else
            {
                Start();
            }
        }

        public void Start()
        {
            if (RunState == TimerRunState.Running)
            {
                return;
            }

            // Restart happens when the countdown is at zero or finished: banked time is cleared
            // and the display reloads the set duration.
            var restartCountdown = Mode == TimerMode.Countdown
                && (DisplayTime <= TimeSpan.Zero || _countdownFinished);
            if (restartCountdown)
            {
                lock (_timeGate)
                {
                    _accumulated = TimeSpan.Zero;
                }
                DisplayTime = _setDuration;
                _countdownFinished = false;
                _lastAlertElapsedWhole = -1;
            }

            lock (_timeGate)
            {
                // The stopwatch starts from zero; earlier run time is already held in
                // _accumulated.
                _stopwatch.Restart();
            }

            RunState = TimerRunState.Running;
            _pollSessionActive = true;
            if (!restartCountdown)
            {
                // On resume, the alert marker is seeded with the current second. For example, with
                // 300 s set and paused at 296.5 s elapsed (4 left), resuming will not replay the
                // 4-second sound.
                _lastAlertElapsedWhole = GetElapsedWholeSeconds();
            }
            StateChanged?.Invoke();
            RefreshTime();
        }

        public void Pause()
        {
            if (RunState != TimerRunState.Running)
            {
                return;
            }

            // Polling stops before time is banked, so the poll thread does not read a half-updated
            // clock.
            _pollSessionActive = false;
            lock (_timeGate)
            {
                // The run is moved into _accumulated and the stopwatch is reset, so GetElapsed
                // stays stable while paused.
                _accumulated += _stopwatch.Elapsed;
                _stopwatch.Reset();
            }
            RunState = TimerRunState.Paused;
            StateChanged?.Invoke();
            RefreshTime();
        }

        public void Reset()
        {
            StopClock(clearAccumulated: true);
            RunState = TimerRunState.Idle;
            _countdownFinished = false;
            _lastAlertElapsedWhole = -1;
            DisplayTime = Mode == TimerMode.Countdown ? _setDuration : TimeSpan.Zero;
            StateChanged?.Invoke();
            TimeChanged?.Invoke();
        }

        public void StopAndClear()
        {
            // Saves the duration for future sessions and resets to an idle countdown without
            // raising any event.
            s_lastCountdownDuration = _setDuration;
            StopClock(clearAccumulated: true);
            RunState = TimerRunState.Idle;
            Mode = TimerMode.Countdown;
            _countdownFinished = false;
            _lastAlertElapsedWhole = -1;
            DisplayTime = _setDuration;
        }

        public TimeSpan GetElapsed()
        {
            lock (_timeGate)
            {
                return _accumulated + (_stopwatch.IsRunning ? _stopwatch.Elapsed : TimeSpan.Zero);
            }
        }

        public void RefreshTime()
        {
            var elapsedWhole = GetElapsedWholeSeconds();

            TimeSpan display;
            if (Mode == TimerMode.Countdown)
            {
                var setSeconds = GetSetDurationSeconds();
                // With 300 s set, 299.4 s elapsed gives 1 remaining; 300.2 s gives 0 but does not
                // finish, because finishing needs elapsedWhole > 300, that is 301. Zero therefore
                // stays on screen for one full second.
                var remaining = Math.Max(0, setSeconds - elapsedWhole);
                display = TimeSpan.FromSeconds(remaining);

                if (remaining == 0 && RunState == TimerRunState.Running && elapsedWhole > setSeconds)
                {
                    FinishCountdown();
                }
            }
            else
            {
                display = TimeSpan.FromSeconds(elapsedWhole);
            }

            // The event fires only when the whole-second value changes, not on every 20 ms poll.
            if (display != DisplayTime)
            {
                DisplayTime = display;
                TimeChanged?.Invoke();
            }
        }

        private void FinishCountdown()
        {
            lock (_timeGate)
            {
                // Elapsed is frozen at exactly the set duration and the session moves to Paused
                // with the finished flag set.
                _stopwatch.Reset();
                _accumulated = _setDuration;
            }
            RunState = TimerRunState.Paused;
            _countdownFinished = true;
            StateChanged?.Invoke();
        }

        private void TryFireAlert()
        {
            if (Mode != TimerMode.Countdown)
            {
                return;
            }

            // Alerts are checked only while running or right after finishing.
            if (RunState != TimerRunState.Running && !_countdownFinished)
            {
                return;
            }

            var setSeconds = GetSetDurationSeconds();
            var elapsedWhole = GetElapsedWholeSeconds();
            if (_countdownFinished)
            {
                // After finishing, elapsed counts as at least the full duration, so remaining is 0
                // and the zero sound plays unless that second was already alerted.
                elapsedWhole = Math.Max(elapsedWhole, setSeconds);
            }

            // At most one alert per whole second, however many polls fall inside it.
            if (elapsedWhole == _lastAlertElapsedWhole)
            {
                return;
            }

            _lastAlertElapsedWhole = elapsedWhole;

            var remainingAfterTick = setSeconds - elapsedWhole;
            // With 300 s set: elapsed 294 gives remaining 6 and warms up; 295 to 300 play 5 down
            // to 0; negative values play nothing.
            if (remainingAfterTick == AlertWarmUpRemainingSeconds)
            {
                TimerCountdownSounds.WarmUp();
            }
            else if (remainingAfterTick >= 0 && remainingAfterTick <= AlertMaxRemainingSeconds)
            {
                TimerCountdownSounds.Play(remainingAfterTick);
            }
        }

        private void PollLoop()
        {
            while (true)
            {
                if (_pollSessionActive)
                {
                    PollOnce();
                }

                Thread.Sleep(20);
            }
        }

        private void PollOnce()
        {
            // The alert check runs after the refresh even on the poll that finishes the countdown,
            // so the final second is still checked before polling turns off.
            if (RunState == TimerRunState.Running)
            {
                RefreshTime();
            }

            TryFireAlert();

            // Polling turns itself off once the session is finished or no longer running; Start
            // turns it back on.
            if (_countdownFinished || RunState != TimerRunState.Running)
            {
                _pollSessionActive = false;
            }
        }

        private void StopClock(bool clearAccumulated)
        {
            _pollSessionActive = false;
            lock (_timeGate)
            {
                _stopwatch.Reset();
                if (clearAccumulated)
                {
                    _accumulated = TimeSpan.Zero;
                }
            }
        }

        private int GetElapsedWholeSeconds()
        {
            // Floor counts completed seconds only: 2.99 s gives 2.
            return (int)Math.Floor(GetElapsed().TotalSeconds);
        }

        private int GetSetDurationSeconds()
        {
            // The set duration is built from whole hours, minutes and seconds, so this cast drops
            // nothing.
            return (int)_setDuration.TotalSeconds;
        }

        private static int Clamp(int value, int min, int max)
        {
            return Math.Clamp(value, min, max);
        }
    }
}
