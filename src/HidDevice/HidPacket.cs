namespace CalmeFen.HidDevice;

/// <summary>One HID pen sample as the board reported it: canvas position and raw device pressure.</summary>
public readonly record struct HidPacket(double X, double Y, int Pressure);
