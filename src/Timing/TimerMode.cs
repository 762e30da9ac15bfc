/*
 * Timer kinds: countdown or stopwatch.
 */
namespace CalmeFen.Timing;

public enum TimerMode
{
    Countdown,
    Stopwatch,
}
