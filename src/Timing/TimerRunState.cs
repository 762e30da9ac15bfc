/*
 * Run state of a timer: idle, running or paused.
 */
namespace CalmeFen.Timing;

public enum TimerRunState
{
    Idle,
    Running,
    Paused,
}
