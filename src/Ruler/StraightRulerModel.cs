/*
 * Holds the state of one straight ruler (centre point, angle, unit, stacking order, length and
 * zoom) along with the dimension constants used to lay it out. Display sizes are the base values
 * multiplied by Scale. UnitsPerDip turns a DIP length into centimetres or millimetres. The setters
 * raise nothing; callers change properties and then call NotifyChanged.
 */
using System;
using System.Windows;

namespace CalmeFen.Ruler;

public sealed class StraightRulerModel
{
    // WPF uses device-independent pixels (1 dip = 1/96 inch).
    public const double DipPerCm = 37.7952755906;
    /// <summary>
    /// DipPerCm is 96 / 2.54. A millimetre is a tenth of that, about 3.78 DIP.
    /// </summary>
    public const double DipPerMm = DipPerCm / 10.0;

    public const double TickMarginDip = 10.0;
    public const int DefaultMajorUnits = 20;
    public const int MinMajorUnits = 10;
    public const int MaxMajorUnits = 40;
    public const double BodyHeightDip = 96.0;
    public const double DefaultLengthDip = 775.905511812;
    public const double MinLengthDip = 397.952755906;
    public const double MaxLengthDip = 1531.811023624;
    /// <summary>
    /// ZoomScale equals MaxScale, so zooming goes straight to the upper bound. The Scale setter
    /// itself doesn't clamp.
    /// </summary>
    public const double MinScale = 1.0;
    public const double ZoomScale = 1.5;
    public const double MaxScale = 1.5;
    public const double HandleSizeDip = 30.0;
    public const double HandleCornerRadiusDip = 4.0;
    public const double HandleGapDip = 8.0;
    public const double LeftHandleInsetDip = 40.0;
    public const double RightHandleInsetDip = 40.0;
    public const double BorderThicknessDip = 1.0;
    public const double CornerRadiusDip = 4.0;
    public const double DividerInsetDip = 4.0;
    public const double TickTopInsetDip = 4.0;
    public const double EdgeInkBandAboveScaleDip = 10.0;
    public const double EdgeInkBandBelowScaleDip = 10.0;
    public const double UnitLabelAfterZoomGapDip = 6.0;
    public const double MeasureLabelAfterUnitGapDip = 14.0;
    public const double UnitButtonPaddingHDip = 10.0;
    public const double AngleLabelFontSizeDip = 13.0;
    public const double UnitLabelFontSizeDip = 16.0;
    public const double TickLabelFontSizeDip = 14.0;
    public const double TickLabelGapDip = 1.0;

    public Guid Id { get; } = System.Guid.NewGuid();
    public Point CenterInk { get; set; }
    public double AngleDeg { get; set; }
    public RulerUnit Unit { get; set; }
    public int ZOrder { get; set; }
    /// <summary>
    /// Starts at the same value as DefaultLengthDip.
    /// </summary>
    public double LengthDip { get; set; } = 775.905511812;
    public double Scale { get; set; } = MinScale;

    /// <summary>
    /// Example: when zoomed at 1.5, the default length 775.9 shows as about 1163.9 DIP and the body
    /// height 96 as 144.
    /// </summary>
    public double DisplayLengthDip => LengthDip * Scale;
    public double DisplayBodyHeightDip => BodyHeightDip * Scale;

    /// <summary>Units per DIP for current unit type.</summary>
    public double UnitsPerDip => Unit == RulerUnit.Cm ? 1.0 / DipPerCm : 1.0 / DipPerMm;

    /// <summary>
    /// Raised only by NotifyChanged, never by the property setters.
    /// </summary>
    public event Action? Changed;

    public void NotifyChanged() => Changed?.Invoke();
}
