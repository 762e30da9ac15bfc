/*
 * Static BLE timing hooks taking a reason, message, step start tick, round-trip milliseconds or
 * pending count; each checks the shared Enabled flag and returns when false.
 */
namespace CalmeFen.HidDevice;

using System;
using System.Diagnostics;

/// <summary>Timing logs for BLE in Debug builds only.</summary>
internal static class BleDebugLogger
{
    /// <summary>Turns BLE timing logs on or off.</summary>
    public static bool Enabled;

    /// <summary>
    /// Conditional("DEBUG") strips calls to these methods from non-DEBUG builds, so their argument
    /// expressions are not evaluated there.
    /// </summary>
    [Conditional("DEBUG")]
    public static void ResetSession(string reason)
    {
        if (!Enabled)
        {
            return;
        }
    }

    [Conditional("DEBUG")]
    public static void Log(string message)
    {
        if (!Enabled)
        {
            return;
        }
    }

    [Conditional("DEBUG")]
    public static void LogStep(
        string step,
        long startedTick,
        string? detail = null)
    {
        if (!Enabled)
        {
            return;
        }

        // Reads the tick count and discards it; startedTick and detail go unused.
        _ = Environment.TickCount64;
    }

    [Conditional("DEBUG")]
    public static void NoteCommandRtt(int rttMs)
    {
        if (!Enabled)
        {
            return;
        }
    }

    [Conditional("DEBUG")]
    public static void NoteTouchFrameAtUiEnqueue(int pendingApprox)
    {
        if (!Enabled)
        {
            return;
        }
    }
}
