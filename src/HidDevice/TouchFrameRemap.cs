namespace CalmeFen.HidDevice;

/// <summary>Shifts a frame's contact ids by a per-board offset so contacts of several boards stay apart.</summary>
internal static class TouchFrameRemap
{
    public static HidTouchFrame RemapContactIds(HidTouchFrame frame, int offset)
    {
        if (offset == 0)
            return frame;
        var points = new HidTouchPoint[frame.Points.Length];
        for (int i = 0; i < points.Length; i++)
        {
            var p = frame.Points[i];
            points[i] = new HidTouchPoint(p.ContactId + offset, p.IsPressed, p.NormalizedX, p.NormalizedY,
                p.Width, p.Height, p.Pressure);
        }
        return new HidTouchFrame(points, frame.ActiveCount);
    }
}
