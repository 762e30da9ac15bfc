using System.Collections.Generic;

namespace CalmeFen.Ink;

/// <summary>
/// Tracks finger contacts and reports a horizontal swipe once the contact lifts. A swipe to the
/// right asks for the previous page (<c>true</c>), to the left for the next page. Contacts come
/// from the UI thread (stylus) or a device thread (HID), so the state is locked.
/// </summary>
internal sealed class FingerPageSwipe
{
    /// <summary>Least horizontal travel, in canvas DIP, that counts as a swipe.</summary>
    public const double MinSwipeDistanceDip = 120;

    /// <summary>The horizontal travel must be at least this many times the vertical travel.</summary>
    public const double MinHorizontalDominance = 2;

    private readonly object _gate = new();
    private readonly Dictionary<int, (double X, double Y)> _contacts = new();

    /// <summary>Forgets every tracked contact, so a partial swipe can't complete.</summary>
    public void Clear()
    {
        lock (_gate)
            _contacts.Clear();
    }

    /// <summary>
    /// Feeds one sample of contact <paramref name="id"/>. While pressed, the first sample is the
    /// start; the sample with <paramref name="pressed"/> false ends the contact and calls
    /// <paramref name="onSwipe"/> when its travel is a swipe.
    /// </summary>
    public void Sample(int id, double x, double y, bool pressed, Action<bool> onSwipe)
    {
        bool? previous = null;
        lock (_gate)
        {
            if (pressed)
            {
                _contacts.TryAdd(id, (x, y));
                return;
            }

            if (!_contacts.Remove(id, out var start))
                return;
            double dx = x - start.X;
            double dy = y - start.Y;
            if (Math.Abs(dx) >= MinSwipeDistanceDip && Math.Abs(dx) >= MinHorizontalDominance * Math.Abs(dy))
                previous = dx > 0;
        }

        // Called outside the lock, since the callback may clear the tracker.
        if (previous is { } p)
            onSwipe(p);
    }
}
