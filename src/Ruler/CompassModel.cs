/*
 * Holds one compass's pivot point, radius, pencil angle, scale and stacking order, plus fixed
 * dimensions, and derives scaled display values and the pencil tip from them. Setters do not raise
 * Changed, so callers invoke NotifyChanged after edits.
 */
using System.Windows;

namespace CalmeFen.Ruler;

public sealed class CompassModel
{
    public Guid Id { get; } = Guid.NewGuid();

    public Point CenterInk { get; set; }
    public double RadiusDip { get; set; } = DefaultRadiusDip;
    public double PencilAngleDeg { get; set; }
    public double Scale { get; set; } = 1.0;
    public int ZOrder { get; set; }

    public double DisplayRadiusDip => RadiusDip * Scale;

    /// <summary>
    /// The leg is ten times DipPerCm and the default radius eight times.
    /// </summary>
    public const double DipPerCm = 37.7952755906;
    public const double LegLengthDip = 377.952755906;
    public const double DefaultRadiusDip = 302.3622047248;
    public const double MinRadiusDip = DipPerCm;
    /// <summary>
    /// Widest spread at which the hinge still clears HingeHeightMinDip at scale 1: 2·sqrt(L² − 48²)
    /// ≈ 749.8.
    /// </summary>
    public static double MaxRadiusDip { get; } = 2.0 * Math.Sqrt(Math.Max(1, LegLengthDip * LegLengthDip - HingeHeightMinDip * HingeHeightMinDip));
    public const double HingeHeightMinDip = 48.0;
    public const double HandleSizeDip = 30;
    public const double HandleCornerRadiusDip = 4;

    // Visual constants
    public const double LegThicknessDip = 22;
    public const double HingeRadiusDip = 26;
    public const double RadiusLabelFontSizeDip = 16;

    public double DisplayLegLengthDip => LegLengthDip * Scale;
    public double DisplayHingeHeightMinDip => HingeHeightMinDip * Scale;

    public event Action? Changed;
    public void NotifyChanged() => Changed?.Invoke();

    public Point GetPivotTipInk() => CenterInk;

    /// <summary>
    /// The pencil tip lies DisplayRadiusDip from CenterInk along PencilAngleDeg, with y downward.
    /// </summary>
    public Point GetPencilTipInk()
    {
        double rad = PencilAngleDeg * Math.PI / 180.0;
        double rDip = DisplayRadiusDip;
        return new Point(CenterInk.X + Math.Cos(rad) * rDip, CenterInk.Y + Math.Sin(rad) * rDip);
    }
}
