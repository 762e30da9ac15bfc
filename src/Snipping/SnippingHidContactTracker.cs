/*
 * Tracks the set of active HID contact ids and whether one of them drives the interaction;
 * removing the driving id clears DrivingId, and removing the last contact clears IsDriving.
 */
using System.Collections.Generic;

namespace CalmeFen.Snipping;

/// <summary>HID 多指触点跟踪：谁接管选区 /抠图，与鼠标降级逻辑分离。</summary>
internal sealed class SnippingHidContactTracker
{
    private readonly HashSet<int> _contacts = new();

    public bool IsDriving { get; private set; }
    /// <summary>
    /// int.MinValue marks that no contact is driving; Remove and Clear restore it.
    /// </summary>
    public int DrivingId { get; private set; } = int.MinValue;

    public int Count => _contacts.Count;

    public IEnumerable<int> ContactIds => _contacts;

    public bool Add(int id)
    {
        return _contacts.Add(id);
    }

    public bool Remove(int id)
    {
        var removed = _contacts.Remove(id);
        if (removed && id == DrivingId)
            DrivingId = int.MinValue;
        if (removed && _contacts.Count == 0)
            IsDriving = false;
        return removed;
    }

    public void MarkDriving()
    {
        IsDriving = true;
    }

    public void MarkDriving(int id)
    {
        IsDriving = true;
        DrivingId = id;
    }

    /// <summary>
    /// Unlike MarkDriving, this sets the flag from whether any contact remains and leaves DrivingId
    /// unchanged.
    /// </summary>
    public void SyncDrivingState()
    {
        IsDriving = _contacts.Count > 0;
    }

    public void Clear()
    {
        _contacts.Clear();
        IsDriving = false;
        DrivingId = int.MinValue;
    }
}
