namespace CalmeFen.HidDevice;

/// <summary>
/// One contact of a touch frame. X and Y are normalized to 0..1 over the board's writing area;
/// Width and Height are the contact's reported extent in 0.1 mm.
/// </summary>
public readonly struct HidTouchPoint
{
    public HidTouchPoint(int contactId, bool isPressed, double normalizedX, double normalizedY,
        int width, int height, int pressure)
    {
        ContactId = contactId;
        IsPressed = isPressed;
        NormalizedX = normalizedX;
        NormalizedY = normalizedY;
        Width = width;
        Height = height;
        Pressure = pressure;
    }

    public int ContactId { get; }

    public bool IsPressed { get; }

    public double NormalizedX { get; }

    public double NormalizedY { get; }

    public int Width { get; }

    public int Height { get; }

    /// <summary>Contact diameter in 0.1 mm: the larger of width and height.</summary>
    public int ContactSize => Math.Max(Width, Height);

    public int Pressure { get; }
}

/// <summary>
/// A complete touch frame: the first <see cref="ActiveCount"/> entries of <see cref="Points"/> are
/// the contacts the board reported for one scan.
/// </summary>
public readonly struct HidTouchFrame
{
    public HidTouchFrame(HidTouchPoint[] points, int activeCount)
    {
        Points = points ?? Array.Empty<HidTouchPoint>();
        ActiveCount = Math.Clamp(activeCount, 0, Points.Length);
    }

    public HidTouchPoint[] Points { get; }

    public int ActiveCount { get; }
}
