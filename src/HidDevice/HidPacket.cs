namespace CalmeFen.HidDevice;

/// <summary>One pen sample as the board reported it: canvas position and raw pressure.</summary>
public readonly record struct HidPacket(double X, double Y, int Pressure);
