/*
 * Holds one set square's state and its fixed design constants, and the geometry class reads both
 * to lay out and hit-test it. Leg lengths, placement, rotation, scale and unit are mutable, and
 * setters do not raise Changed, so callers must call NotifyChanged after edits. CreateDefault
 * builds a 45-45 or 30-60 model with anchor legs, and SetLegsUniformFromHoriz resizes while
 * keeping the leg ratio within limits.
 */
using System.Windows;

namespace CalmeFen.Ruler;

public sealed class SetSquareModel
{
    public const double DipPerCm = 37.7952755906;
    public const double DipPerMm = 3.77952755906;

    // 等腰直角三角板：双直角边相等
    public const double DefaultLeg4545Cm = 10.0;
    public const double DefaultLeg3060HorizCm = 10.0;

    // 30°-60°-90°：竖边 / 横边 = 1 / √3
    public static readonly double Leg3060VertOverHoriz = 1.0 / Math.Sqrt(3.0);

    public const double MinLegCm = 6.0;
    /// <summary>3060 竖边 = 横边/√3，限制横边下限。</summary>
    public const double MinLeg3060HorizCm = 8.0;
    public const double MaxLegCm = 20.0;

    /// <summary>大小缩放下限：100%（1.0×）。</summary>
    public const double MinScale = 1.0;

    /// <summary>放大按钮档位 1.5×。</summary>
    public const double ZoomScale = 1.5;
    public const double MaxScale = 1.5;

    public const double HandleSizeDip = 30.0;
    public const double HandleCornerRadiusDip = 4.0;
    public const double HandleGapDip = 8.0;
    public const double BorderThicknessDip = 1.0;

    /// <summary>黑边外侧热区 10 DIP。</summary>
    public const double EdgeInkBandOutsideDip = 10.0;

    /// <summary>黑边热区总厚度 20 DIP，随 Scale 变化。</summary>
    public const double EdgeInkBandInsideDip = 10.0;

    public const double ZeroTickLengthDip = 12.0;
    public const double UnitLabelFontSizeDip = 16.0;
    public const double UnitButtonPaddingHDip = 10.0;
    public const double TickLabelFontSizeDip = 14.0;
    public const double MeasureLabelAfterUnitGapDip = 14.0;
    public const double ZoomVertAlongRatio = 0.48;
    public const double ZoomVertAlongRatio3060 = 0.8;
    public const double MeasureLabelCornerMarginDip = 12.0;

    private static double ComputeStraightScaleBandBottomPadding()
    {
        double basePad = 38.4;
        double leftover = basePad * 0.38;
        // The arithmetic is 38.4 − 4 − 14.592 − 1 − 14 = 4.808 DIP.
        return basePad - 4.0 - leftover - 1.0 - 14.0;
    }

    /// <summary>
    /// Static initializers run in textual order, so this must stay above ScaleBandDepthDip, which
    /// reads it. Otherwise the depth would see 0.
    /// </summary>
    public static readonly double ScaleBandBottomPaddingDip = ComputeStraightScaleBandBottomPadding();
    /// <summary>
    /// This comes to 33 + 4.808 = 37.808 DIP at scale 1.
    /// </summary>
    public static readonly double ScaleBandDepthDip = 33.0 + ScaleBandBottomPaddingDip;

    public RulerKind Kind { get; init; } = RulerKind.SetSquare4545;
    /// <summary>
    /// Every instance gets a fresh identifier, including ones built by CreateDefault.
    /// </summary>
    public Guid Id { get; } = Guid.NewGuid();

    public double HorizLegCm { get; set; } = 10.0;
    public double VertLegCm { get; set; } = 10.0;
    public Point RightAngleInk { get; set; }
    public double AngleDeg { get; set; }
    /// <summary>大小倍率（1.0 默认）。</summary>
    public double Scale { get; set; } = 1.0;
    public RulerUnit Unit { get; set; }

    /// <summary>升降层级，值越大越靠前。</summary>
    public int ZOrder { get; set; }

    /// <summary>显示用横边（DIP），含原点与锐角裁剪补偿。</summary>
    public double DisplayHorizLegDip
    {
        // This is recomputed on every read, including the clearance iteration, and nothing is
        // cached.
        get => SetSquareGeometry.GetHorizDisplayLegDip(this);
    }

    /// <summary>显示用竖边（DIP），含原点与锐角裁剪补偿。</summary>
    public double DisplayVertLegDip
    {
        get => SetSquareGeometry.GetVertDisplayLegDip(this);
    }

    /// <summary>横边锚点（10 cm）。</summary>
    public double AnchorHorizLegCm => Kind == RulerKind.SetSquare4545
        ? DefaultLeg4545Cm
        : DefaultLeg3060HorizCm;

    /// <summary>放大时保持的竖边锚点（45°=10cm，30/60=横边/√3）。</summary>
    public double AnchorVertLegCm => Kind == RulerKind.SetSquare4545
        ? DefaultLeg4545Cm
        : DefaultLeg3060VertCm;

    public double MinHorizLegCm => Kind == RulerKind.SetSquare4545
        ? MinLegCm
        : MinLeg3060HorizCm;

    public double MinVertLegCm => Kind == RulerKind.SetSquare4545
        ? MinLegCm
        : MinLeg3060HorizCm * Leg3060VertOverHoriz;

    /// <summary>
    /// This gives 10 / √3 ≈ 5.77 cm.
    /// </summary>
    public static double DefaultLeg3060VertCm => DefaultLeg3060HorizCm * Leg3060VertOverHoriz;

    public event Action? Changed;

    /// <summary>
    /// This is only raised when called explicitly, and it is a no-op without subscribers.
    /// </summary>
    public void NotifyChanged() => Changed?.Invoke();

    public static SetSquareModel CreateDefault(RulerKind kind, Point rightAngleInk)
    {
        // Any RulerKind other than the two set squares is rejected.
        if (kind is not (RulerKind.SetSquare4545 or RulerKind.SetSquare3060))
            throw new ArgumentOutOfRangeException(nameof(kind), kind, "Expect SetSquare4545 or SetSquare3060.");

        return kind == RulerKind.SetSquare4545
            ? new SetSquareModel
            {
                Kind = kind,
                RightAngleInk = rightAngleInk,
                HorizLegCm = DefaultLeg4545Cm,
                VertLegCm = DefaultLeg4545Cm
            }
            : new SetSquareModel
            {
                Kind = kind,
                RightAngleInk = rightAngleInk,
                HorizLegCm = DefaultLeg3060HorizCm,
                VertLegCm = DefaultLeg3060VertCm
            };
    }

    /// <summary>慢拖改边长：3060 横边与竖边 √3 联动，夹在 MinLeg/MaxLeg 内。</summary>
    public void SetLegsUniformFromHoriz(double horizLegCm)
    {
        // The 30-60 kind always uses the fixed ratio. The 45-45 kind keeps its current
        // vertical-to-horizontal ratio, and the Max guards against a zero horizontal leg.
        double ratio = Kind == RulerKind.SetSquare3060
            ? Leg3060VertOverHoriz
            : VertLegCm / Math.Max(HorizLegCm, 1e-6);

        double clampedHoriz = Math.Clamp(horizLegCm, MinHorizLegCm, MaxLegCm);
        double vert = Math.Clamp(clampedHoriz * ratio, MinVertLegCm, MaxLegCm);

        // If clamping changed the vertical leg, the horizontal leg is recomputed from it to keep
        // the ratio. For example, with horizontal 10, vertical 15 and a request of 16, vertical
        // clamps to 20 and horizontal becomes 13.33.
        if (Math.Abs(vert - clampedHoriz * ratio) > 1e-6 && ratio > 1e-6)
            clampedHoriz = Math.Clamp(vert / ratio, MinHorizLegCm, MaxLegCm);

        HorizLegCm = clampedHoriz;
        VertLegCm = vert;
    }

    public bool Is4545 => Kind == RulerKind.SetSquare4545;
}
