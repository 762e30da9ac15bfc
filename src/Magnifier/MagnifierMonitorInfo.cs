/*
 * Holds one monitor's bounds in both WPF DIPs and physical pixels, plus the per-axis DIP-to-pixel
 * scale.
 */
using System.Windows;
using System.Windows.Interop;

namespace CalmeFen.Magnifier;

public readonly struct MagnifierMonitorInfo
{
    public Rect DipBounds { get; init; }
    public int PixelLeft { get; init; }
    public int PixelTop { get; init; }
    public int PixelWidth { get; init; }
    public int PixelHeight { get; init; }
    public double DipToPixelX { get; init; }
    public double DipToPixelY { get; init; }
}
