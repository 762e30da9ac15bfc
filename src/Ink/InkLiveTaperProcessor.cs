/*
 * Keeps a queue per session key holding the real pressures of the newest points in a caller's
 * list, and lowers those points' pressure so the stroke narrows toward the live tip. Each accepted
 * sample is appended and its real pressure is queued. Once the queue is full, the point leaving
 * the zone gets its real pressure back, and ApplyTaperToTail re-tapers the rest. Queue entries
 * line up with the list's last points only while that list grows through TryAppendSmoothedPoint
 * alone. Without RemoveSession or Clear, a reused key keeps its old queue.
 */
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using System.Threading;
using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>
/// <para>
/// Live ink width taper: the newest <see cref="TaperZoneSize"/> points of a stroke get a pressure<br/>
/// that ramps down toward the live tip; when a point leaves the zone its queued real pressure is restored.<br/>
/// Does not modify the input samples.
/// </para>
/// <para>
/// <see cref="UseDevicePressureForTaper"/> selects the device <see cref="StylusPoint.PressureFactor"/><br/>
/// or a neutral <c>0.5f</c> as the real pressure.
/// </para>
/// </summary>
public sealed class InkLiveTaperProcessor
{
    /// <summary>Neutral pressure for taper when callers ignore <see cref="StylusPoint.PressureFactor"/> from hardware.</summary>
    public const float NeutralPressureWhenIgnoringDevice = 0.5f;

    public const int DefaultTaperZoneSize = 10;

    /// <summary>First this many output samples are never taper-modified.</summary>
    public const int LiveTaperAnchoredPrefixLength = 3;

    private readonly int _taperZoneSize;
    /// <summary>
    /// This switch is static, so it applies to every processor instance at once. Volatile reads and
    /// writes make a change visible to other threads.
    /// </summary>
    public static bool UseDevicePressureForTaper
    {
        get => Volatile.Read(ref _useDevicePressureForTaper) != 0;
    }

    public static void SetUseDevicePressureForTaper(bool useDevicePressure)
    {
        Volatile.Write(ref _useDevicePressureForTaper, useDevicePressure ? 1 : 0);
    }

    /// <summary>Samples closer than this squared distance to the tail sample are dropped.</summary>
    public const double DefaultNearbyLastSquaredEpsilon = 1e-8;

    private static int _useDevicePressureForTaper = 1;

    private readonly Dictionary<int, Queue<float>> _queues = new();

    public InkLiveTaperProcessor(int taperZoneSize = DefaultTaperZoneSize)
    {
        if (taperZoneSize < 1)
            throw new ArgumentOutOfRangeException(nameof(taperZoneSize));

        _taperZoneSize = taperZoneSize;
    }

    /// <summary>Taper zone length (queue depth).</summary>
    public int TaperZoneSize => _taperZoneSize;

    /// <summary>
    /// t grows linearly from the tip. With a zone of 10 and real pressure 0.5, the tip (offset 0)
    /// gets t = 1/11 and 0.5×0.0909 ≈ 0.045, which is raised to the 0.05 floor. Offset 9 gets t =
    /// 10/11, giving about 0.455.
    /// </summary>
    public static float CalcTaperPressure(int taperZoneSize, int offsetFromTip, float realPressure)
    {
        float t = (offsetFromTip + 1f) / (taperZoneSize + 1f);
        t = 1f - MathF.Pow(1f - t, 1f);
        return MathF.Max(0.05f, realPressure * t);
    }

    private float CalcTaperPressure(int offsetFromTip, float realPressure) =>
        CalcTaperPressure(_taperZoneSize, offsetFromTip, realPressure);

    public bool TryAppendSmoothedPoint(
        int sessionKey,
        StylusPoint smoothedPoint,
        IList<StylusPoint> points,
        double nearbyLastSquaredEpsilon = DefaultNearbyLastSquaredEpsilon)
    {
        // The queue is created before the distance check, so even a rejected first sample leaves
        // an empty queue under this key.
        if (!_queues.TryGetValue(sessionKey, out Queue<float>? queue))
        {
            queue = new Queue<float>(_taperZoneSize + 1);
            _queues[sessionKey] = queue;
        }

        int count = points.Count;
        if (count > 0)
        {
            StylusPoint last = points[count - 1];
            double dx = last.X - smoothedPoint.X;
            double dy = last.Y - smoothedPoint.Y;
            // A sample that lands almost on the previous point is rejected, and neither the list
            // nor the queue changes.
            if (dx * dx + dy * dy < nearbyLastSquaredEpsilon)
                return false;
        }

        float realP = UseDevicePressureForTaper
            ? smoothedPoint.PressureFactor
            : NeutralPressureWhenIgnoringDevice;
        StylusPoint pointForStroke = smoothedPoint;
        // When device pressure is ignored, both the appended point and its queued real value use
        // the neutral 0.5.
        if (!UseDevicePressureForTaper)
        {
            pointForStroke.PressureFactor = NeutralPressureWhenIgnoringDevice;
        }

        if (queue.Count >= _taperZoneSize)
        {
            float oldestReal = queue.Dequeue();
            // Before the append, the zone covers the last zone-size points. After the dequeue,
            // count − queue.Count − 1 equals count − zone, which is that zone's oldest point. With
            // a zone of 10 and 10 points, this is index 0; it lies in the anchored prefix, so it
            // is left as is.
            int modIdx = count - queue.Count - 1;
            if (modIdx >= LiveTaperAnchoredPrefixLength && modIdx >= 0 && modIdx < points.Count)
            {
                StylusPoint p = points[modIdx];
                // The point is rebuilt from X, Y and the restored real pressure only.
                points[modIdx] = new StylusPoint(p.X, p.Y, oldestReal);
            }
        }

        points.Add(pointForStroke);
        queue.Enqueue(realP);

        ApplyTaperToTail(sessionKey, points);
        return true;
    }

    private void ApplyTaperToTail(int sessionKey, IList<StylusPoint> points)
    {
        if (!_queues.TryGetValue(sessionKey, out Queue<float>? queue) || queue.Count == 0)
            return;

        int n = points.Count;
        int q = queue.Count;
        float[] reals = queue.ToArray();

        for (int i = 0; i < q; i++)
        {
            // Queue entry i maps to list index n − q + i, so the newest entry (i = q − 1) is the
            // tip with offset 0.
            int idx = n - q + i;
            if (idx < LiveTaperAnchoredPrefixLength || idx < 0 || idx >= n)
                continue;

            int offsetFromTip = q - 1 - i;
            float newP = CalcTaperPressure(offsetFromTip, reals[i]);

            StylusPoint p = points[idx];
            // Pressure changes of 0.005 or less are skipped, to avoid rewriting points whose taper
            // barely moved.
            if (Math.Abs(p.PressureFactor - newP) > 0.005f)
                points[idx] = new StylusPoint(p.X, p.Y, newP);
        }
    }

    public int GetSessionQueueCount(int sessionKey) =>
        _queues.TryGetValue(sessionKey, out Queue<float>? q) ? q.Count : 0;

    /// <summary>Oldest-first real pressures currently queued for <paramref name="sessionKey"/>.</summary>
    public int CopySessionRealPressuresOldestFirst(int sessionKey, Span<float> dest)
    {
        if (!_queues.TryGetValue(sessionKey, out Queue<float>? q) || q.Count == 0)
            return 0;

        int n = 0;
        // The queue enumerates oldest first. The copy stops at dest.Length, and the return value
        // is how many values were written.
        foreach (float readPressureInSensorUnits in q)
        {
            if (n >= dest.Length)
                break;
            dest[n++] = readPressureInSensorUnits;
        }
        return n;
    }

    public bool TryGetLastEnqueuedRealPressure(int sessionKey, out float realPressure)
    {
        realPressure = 0;
        if (!_queues.TryGetValue(sessionKey, out Queue<float>? q) || q.Count == 0)
            return false;
        // The queue gives no direct access to its newest item, so the loop walks to the end and
        // keeps the last value.
        foreach (float p in q)
            realPressure = p;
        return true;
    }

    public void RemoveSession(int sessionKey) => _queues.Remove(sessionKey);

    public void Clear() => _queues.Clear();
}
