using System.Windows.Input;
using CalmeFen.HidDevice;

namespace CalmeFen.Ink;

/// <summary>The samples of one finished HID stroke: the canvas points and the raw packets.</summary>
internal sealed class LiftedStroke
{
    public LiftedStroke(List<StylusPoint> points, IReadOnlyList<HidPacket> packets)
    {
        Points = points;
        Packets = packets;
    }

    public List<StylusPoint> Points { get; }

    public IReadOnlyList<HidPacket> Packets { get; }
}

/// <summary>
/// Records what a HID pen wrote, sample by sample, per wet-ink contact. When the contact lifts,
/// its record waits until the wet-ink preview commits a stroke starting at the same point; the
/// commit then rebuilds the stroke from the device samples (TakeForPreviewStart).
/// </summary>
internal static class HidLiftedStrokePoints
{
    /// <summary>How far (DIP) a preview's first point may lie from the record's.</summary>
    internal const double StartTolerance = 0.75;
    /// <summary>Lifted records kept at most; older ones are dropped first.</summary>
    internal const int MaxLifted = 32;
    /// <summary>A lifted record nobody took within this time is dropped.</summary>
    internal const long MaxAgeMs = 10_000;

    private static readonly object s_lock = new();
    private static readonly Dictionary<int, List<HidPacket>> s_live = new();
    private static readonly List<(List<HidPacket> Packets, long Tick)> s_lifted = new();

    public static void Note(int wetId, XsWetInkStylusPlugIn.ExternalPhase phase, double x, double y, int pressure)
    {
        var sample = new HidPacket(x, y, pressure);
        lock (s_lock)
        {
            if (phase == XsWetInkStylusPlugIn.ExternalPhase.Down || !s_live.TryGetValue(wetId, out var packets))
            {
                // A Move or Up without a Down starts a record too, so no samples are lost.
                packets = new List<HidPacket>();
                s_live[wetId] = packets;
            }
            packets.Add(sample);
            if (phase != XsWetInkStylusPlugIn.ExternalPhase.Up)
                return;
            s_live.Remove(wetId);
            long now = Environment.TickCount64;
            s_lifted.RemoveAll(e => now - e.Tick > MaxAgeMs);
            if (s_lifted.Count >= MaxLifted)
                s_lifted.RemoveAt(0);
            s_lifted.Add((packets, now));
        }
    }

    /// <summary>Forgets an aborted contact.</summary>
    public static void Drop(int wetId)
    {
        lock (s_lock)
            s_live.Remove(wetId);
    }

    /// <summary>Takes the lifted record whose first sample is at (x, y), or null.</summary>
    public static LiftedStroke? TakeForPreviewStart(double x, double y)
    {
        lock (s_lock)
        {
            for (int i = s_lifted.Count - 1; i >= 0; i--)
            {
                var first = s_lifted[i].Packets[0];
                if (Math.Abs(first.X - x) > StartTolerance || Math.Abs(first.Y - y) > StartTolerance)
                    continue;
                var packets = s_lifted[i].Packets;
                s_lifted.RemoveAt(i);
                var points = new List<StylusPoint>(packets.Count);
                foreach (var p in packets)
                    points.Add(new StylusPoint(p.X, p.Y));
                return new LiftedStroke(points, packets);
            }
        }
        return null;
    }
}
