/*
 * Holds the state of one protractor: pivot position, radius, zoom scale, chrome rotation, two ray
 * angles and stacking order, plus the shared layout constants that geometry and rendering read.
 * The setters raise nothing themselves; code that changes a property calls NotifyChanged so that
 * Changed subscribers can redraw.
 */
using System;
using System.Windows;

namespace CalmeFen.Ruler;

public sealed class ProtractorModel
{
    /// <summary>
    /// Follows from WPF's 96 DIP per inch divided by 2.54 cm per inch, so the default, minimum and
    /// maximum radii are 9, 7 and 16 cm.
    /// </summary>
    public const double DipPerCm = 37.7952755906;
    public const double DefaultRadiusDip = 9 * DipPerCm;
    public const double MinRadiusDip = 7 * DipPerCm;
    public const double MaxRadiusDip = 16 * DipPerCm;
    public const double MinScale = 1.0;
    public const double ZoomScale = 1.5;
    /// <summary>
    /// Scale stays between 1.0 and 1.5, and the zoom step lands exactly on the maximum.
    /// </summary>
    public const double MaxScale = 1.5;

    public Guid Id { get; } = Guid.NewGuid();
    /// <summary>Working circle center (rotation pivot), DIP in ink space.</summary>
    public Point CenterInk { get; set; }
    public double RadiusDip { get; set; } = DefaultRadiusDip;
    public double Scale { get; set; } = 1.0;
    /// <summary>Protractor chrome rotation, in degrees.</summary>
    public double AngleDeg { get; set; }
    /// <summary>Ray 1 angle from boat angle (0° = left on reference circle, going up).</summary>
    public double Ray1AngleDeg { get; set; }
    /// <summary>
    /// With Ray1 at 0°, the default measured angle is 90°.
    /// </summary>
    public double Ray2AngleDeg { get; set; } = 90.0;
    public int ZOrder { get; set; }
    /// <summary>Working circle radius in unrotated model space at current scale.</summary>
    public double DisplayRadiusDip => RadiusDip * Scale;

    public const double HandleSizeDip = 30.0;
    public const double HandleGapDip = 8.0;
    public const double HandleCornerRadiusDip = 4.0;
    /// <summary>
    /// Evaluates to 76 DIP: one handle plus a gap plus 38. GetRayHandleLocal and GetLayoutMetrics
    /// both rely on it.
    /// </summary>
    public const double HandleOutsetDip = HandleSizeDip + HandleGapDip + 38.0;
    public const double TickLabelFontSizeDip = 14.0;
    public const double RulerBandOuterInsetDip = 3.0;
    public const double OuterMajorTickDepthDip = 12.0;
    public const double OuterLabelBandDip = 23.0;
    public const double InnerOuterLabelRingGapDip = 28.0;
    public const double InnerLabelBandDip = 51.0;
    public const double InnerScaleDividerInsetDip = 37.0;
    public const double RulerBandAfterLabelGapDip = 4.0;
    public const double RadialGuideInnerInsetDip = TickLabelFontSizeDip + 38.0;
    public const double RadialGuideOuterLabelGapDip = 20.0;
    /// <summary>
    /// Evaluates to 71 DIP, so the radial guides stop short of the outer label band; the inner end
    /// sits at 52 DIP from the pivot.
    /// </summary>
    public const double RadialGuideOuterInsetDip = OuterLabelBandDip + InnerOuterLabelRingGapDip + RadialGuideOuterLabelGapDip;
    public const double CenterMoveHitRadiusDip = 22.0;
    public const double ToolbarRowAboveBaselineDip = 20.0;
    public const double ToolbarHorizontalInsetDip = 98.0;
    public const double MeasureAngleLabelFontSizeDip = 30.0;
    public const double MeasureAngleLabelAboveCenterGapDip = 2.0;
    public const double RotateAngleLabelFontSizeDip = 13.0;
    public const double BorderThicknessDip = 1.0;
    public const double Baseline180EnterDeg = 179.5;

    /// <summary>
    /// Invoked synchronously on the calling thread; with no subscribers, NotifyChanged does
    /// nothing.
    /// </summary>
    public event Action? Changed;

    public void NotifyChanged() => Changed?.Invoke();
}
