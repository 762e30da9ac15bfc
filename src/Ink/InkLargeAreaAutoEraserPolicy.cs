/*
 * Decides whether a contact is large enough to switch to automatic erasing, and tracks a 200 ms
 * window after a session ends.
 */
using System;

namespace CalmeFen.Ink;

/// <summary>
/// Contact size thresholds for automatic large-area erasing and a short grace window after a session ends.
/// </summary>
public static class InkLargeAreaAutoEraserPolicy
{
    public const int PostSessionGraceMilliseconds = 200;

    /// <summary>
    /// Either dimension alone is enough: with a gate of 24, a 30×8 contact qualifies.
    /// </summary>
    public static bool StylusTouchQualifiesForAutoErase(double contactWidth, double contactHeight, int gatePixels)
        => contactWidth >= gatePixels || contactHeight >= gatePixels;

    public static bool HidContactQualifiesForAutoErase(int contactSize, int hidThreshold)
        => contactSize >= hidThreshold;

    /// <summary>
    /// Stores a deadline in Environment.TickCount64 milliseconds. The stored value 0 means no grace
    /// is armed.
    /// </summary>
    public static void ArmPostSessionGrace(ref long graceUntilTick64)
    {
        graceUntilTick64 = Environment.TickCount64 + PostSessionGraceMilliseconds;
    }

    public static void ClearPostSessionGrace(ref long graceUntilTick64)
        => graceUntilTick64 = 0;

    public static bool IsPostSessionGraceActive(long graceUntilTick64)
        => graceUntilTick64 != 0 && Environment.TickCount64 < graceUntilTick64;
}
