/*
 * Builds small, non-interactive vector previews of the ruler kinds for picker cards, each on an
 * 80×80 DIP canvas. The straight ruler is a body border with mm and cm ticks at 37.795 DIP per cm,
 * scaled down by 5/16. The protractor is an upper half-disc with radial marks every 15°. Set
 * squares take their vertices, inset and corner clears from SetSquareGeometry using a temporary
 * model, fit and centre them, then draw three edge scales with DrawEdgeScale. Every shape and
 * canvas has hit testing turned off.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace CalmeFen.Ruler;

// Canvas 矢量图标（参考线类别：刻度尺 / 三角尺 / 量角器）。刻度布局与 RulerGeometry 一致（1 cm = 37.8 DIP）。
// UI 选型卡片使用；不依赖新图片资源。
internal static class RulerPickerIcons {
    /// <summary>
    /// These brushes are static and shared by every icon this class creates.
    /// </summary>
    private static readonly Brush BodyFill = new SolidColorBrush(Color.FromArgb(0xCC, 0xE8, 0xE8, 0xE8));
    private static readonly Brush OutlineBrush = new SolidColorBrush(Color.FromArgb(0x99, 0x88, 0x88, 0x88));
    private static readonly Brush TickBrush = new SolidColorBrush(Color.FromRgb(0x58, 0x58, 0x58));
    private static readonly Brush DividerBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x66, 0x66, 0x66));

    private const double ViewportSize = 80;
    /// <summary>
    /// The scale band occupies the top 40% of the ruler body height.
    /// </summary>
    private const double ScaleBandRatio = 0.4;

    // 笔画粗细 ×1.7，最小 1 DIP。
    private static double TickStroke(double nominal) => Math.Max(1.0, nominal * 1.7);

    // --- 刻度尺 ---
    public static FrameworkElement CreateStraightRuler() {
        const double marginLeft = 1.0;
        const double marginTop = 25.0;
        // At this scale one centimetre is 37.795·5/16 ≈ 11.81 DIP.
        const double scale = 5.0 / 16.0;
        const double bodyW = 78.0;
        const double bodyH = 30.0;
        const double pxPerDip = 37.7952755906 * scale;
        const double scaleLeftPadDip = 10.0 * scale;
        // Counts the whole centimetres that fit between the side paddings of 3.125 DIP: (78 −
        // 6.25) / 11.81 ≈ 6.07, which rounds to 6, with a floor of 1.
        int maxCm = Math.Max(1, (int)Math.Round((bodyW - scaleLeftPadDip * 2) / pxPerDip));

        var root = PickerCanvas(ViewportSize, ViewportSize);
        var body = new Border {
            Width = bodyW,
            Height = bodyH,
            Background = BodyFill,
            BorderBrush = OutlineBrush,
            BorderThickness = new Thickness(TickStroke(1.0 * scale * 1.4)),
            CornerRadius = new CornerRadius(4.0 * scale),
            IsHitTestVisible = false
        };
        Canvas.SetLeft(body, marginLeft);
        Canvas.SetTop(body, marginTop);
        _ = root.Children.Add(body);

        double o = marginLeft;
        double t = marginTop;
        const double inset = 4.0 * scale;
        // The scale band is 12 DIP tall, and the divider line below is drawn at its lower edge.
        const double scaleBandH = bodyH * ScaleBandRatio;
        const double innerTopInset = 4.0 * scale;
        // Tick lengths come out as 5.04 (cm), 3.6 (5 mm) and 2.16 (mm) DIP.
        const double offsetLongTick = scaleBandH * 0.42;
        const double offsetMidTick = scaleBandH * 0.3;
        const double offsetShortTick = scaleBandH * 0.18;

        _ = root.Children.Add(HLine(o + inset, t + scaleBandH, o + bodyW - inset, t + scaleBandH, DividerBrush, TickStroke(1.0 * scale)));

        double tickTopY = t + innerTopInset;
        // Multiples of 10 are skipped because the cm loop below draws them. The break keeps ticks
        // inside the right padding.
        for (int mmStep = 1; mmStep < maxCm * 10; mmStep++) {
            if (mmStep % 10 == 0) {
                continue;
            }

            double x = o + scaleLeftPadDip + (mmStep * pxPerDip / 10.0);
            if (x > o + bodyW - scaleLeftPadDip) {
                break;
            }

            bool isFive = mmStep % 5 == 0;
            _ = root.Children.Add(VLine(x, tickTopY, x, tickTopY + (isFive ? offsetMidTick : offsetShortTick), TickBrush, TickStroke((isFive ? 1.0 : 0.75) * scale)));
        }

        // Includes the 0 cm and last-cm ticks. The 0.5 DIP slack lets the last tick through: at 6
        // cm x ≈ 74.99, against a limit of 76.375.
        for (int cmStep = 0; cmStep <= maxCm; cmStep++) {
            double x = o + scaleLeftPadDip + (cmStep * pxPerDip);
            if (x > o + bodyW - scaleLeftPadDip + 0.5) {
                break;
            }

            _ = root.Children.Add(VLine(x, tickTopY, x, tickTopY + offsetLongTick, TickBrush, TickStroke(1.35 * scale)));
        }

        return root;
    }

    // --- 三角尺 45°/45° ---
    public static FrameworkElement CreateSetSquare4545() => CreateSetSquareIcon(RulerKind.SetSquare4545);

    // --- 三角尺 30°/60° ---
    public static FrameworkElement CreateSetSquare3060() => CreateSetSquareIcon(RulerKind.SetSquare3060);

    // --- 量角器 ---
    public static FrameworkElement CreateProtractor() {
        const double innerRadius = 36.0;
        // Scales the 24-DIP design radius up to 36, so scale = 1.5.
        double scale = innerRadius / 24.0;
        const double centerX = 40.0;
        const double centerY = 76.0;

        var root = PickerCanvas(ViewportSize, ViewportSize);

        double arcLeft = centerX - innerRadius;
        double arcRight = centerX + innerRadius;
        double arcTop = centerY - innerRadius;
        double arcBottom = centerY;

        // Centres the 72×36 half-disc bounding box. shiftX = (80 − 72)/2 − 4 = 0 and shiftY = (80
        // − 36)/2 − 40 = −18, which puts the centre at y = 58.
        double shiftX = (ViewportSize - (arcRight - arcLeft)) * 0.5 - arcLeft;
        double shiftY = (ViewportSize - (arcBottom - arcTop)) * 0.5 - arcTop;

        Point Shift(Point p) => new(p.X + shiftX, p.Y + shiftY);

        Point ptLeft = Shift(new Point(centerX - innerRadius, centerY));
        Point ptRight = Shift(new Point(centerX + innerRadius, centerY));
        Point ptZero = Shift(new Point(centerX, centerY));

        var sectorFigure = new PathFigure { StartPoint = ptLeft, IsClosed = true, IsFilled = true };
        // A clockwise sweep from the left end to the right end passes above the centre in WPF's
        // y-down space, giving the upper half.
        sectorFigure.Segments.Add(new ArcSegment(
            ptRight,
            new Size(innerRadius, innerRadius),
            0,
            false,
            SweepDirection.Clockwise,
            true));
        // The closing line back to the left end forms the straight diameter edge.
        sectorFigure.Segments.Add(new LineSegment(ptLeft, true));
        var sectorGeom = new PathGeometry();
        sectorGeom.Figures.Add(sectorFigure);

        _ = root.Children.Add(new Path {
            Data = sectorGeom,
            Fill = BodyFill,
            Stroke = OutlineBrush,
            StrokeThickness = TickStroke(1.2 * scale),
            IsHitTestVisible = false
        });

        const int markStepDeg = 15;
        const int majorMarkStepDeg = 30;
        // Draws 13 marks from 0° to 180°. Those at multiples of 30° are major, 7.5 DIP long; the
        // rest are 4.5 DIP. Each points inward along the radius toward the centre.
        for (int markDeg = 0; markDeg <= 180; markDeg += markStepDeg) {
            double a = markDeg * Math.PI / 180.0;
            Point inner = Shift(new Point(
                centerX - (innerRadius * Math.Cos(a)),
                centerY - (innerRadius * Math.Sin(a))));

            double dx = ptZero.X - inner.X;
            double dy = ptZero.Y - inner.Y;
            double len = Math.Sqrt((dx * dx) + (dy * dy));
            // Guards the division when normalising the inward direction.
            if (len < 0.001) {
                continue;
            }

            bool major = markDeg % majorMarkStepDeg == 0;
            double tick = (major ? 5.0 : 3.0) * scale;
            var outer = new Point(inner.X + ((dx / len) * tick), inner.Y + ((dy / len) * tick));
            _ = root.Children.Add(HLine(inner, outer, major ? TickBrush : DividerBrush, TickStroke((major ? 0.85 : 0.65) * scale)));
        }

        _ = root.Children.Add(HLine(ptLeft, ptRight, DividerBrush, TickStroke(0.85 * scale)));
        return root;
    }

    private static FrameworkElement CreateSetSquareIcon(RulerKind kind) {
        bool is45 = kind == RulerKind.SetSquare4545;
        // Uses a 5×5 cm model for 45°/45°, or a 6 cm horizontal leg with the ratio-derived
        // vertical leg for 30°/60°, at Scale 1 so the geometry is in base units.
        var tmp = new SetSquareModel {
            Kind = kind,
            HorizLegCm = is45 ? 5 : 6,
            VertLegCm = is45 ? 5.0 : 6.0 * SetSquareModel.Leg3060VertOverHoriz,
            Scale = 1.0,
        };

        SetSquareGeometry.GetLocalVertices(tmp, out var rawR, out var rawH, out var rawV);

        // 一次计算 fit 与固定 8 DIP 卡片边距后的整体位移；不能在逐点 ToIcon 中重复叠加 shift。
        double fit = Math.Min((ViewportSize - 8.0) / tmp.DisplayHorizLegDip, (ViewportSize - 8.0) / tmp.DisplayVertLegDip);
        const double left = 4, bottom = 76;
        Point Raw(Point bl) => new(left + (bl.X * fit), bottom + (bl.Y * fit));
        double shiftX, shiftY;
        // ToIcon captures shiftX and shiftY, which are assigned below before its first call. C#
        // definite assignment would reject any earlier call.
        Point ToIcon(Point bl) => new(Raw(bl).X + shiftX, Raw(bl).Y + shiftY);

        Point rr = Raw(rawR), rh = Raw(rawH), rv = Raw(rawV);
        double minX = Math.Min(rr.X, Math.Min(rh.X, rv.X)), maxX = Math.Max(rr.X, Math.Max(rh.X, rv.X));
        double minY = Math.Min(rr.Y, Math.Min(rh.Y, rv.Y)), maxY = Math.Max(rr.Y, Math.Max(rh.Y, rv.Y));
        // Centring the fitted bounding box in the viewport replaces the left/bottom anchor that
        // Raw applied.
        shiftX = (ViewportSize - (maxX - minX)) * 0.5 - minX;
        shiftY = (ViewportSize - (maxY - minY)) * 0.5 - minY;

        Point ptR = ToIcon(rawR);
        Point ptH = ToIcon(rawH);
        Point ptV = ToIcon(rawV);

        var root = PickerCanvas(ViewportSize, ViewportSize);
        _ = root.Children.Add(FilledTriangle(ptR, ptH, ptV, BodyFill, OutlineBrush, TickStroke(1.0 * fit * 1.45)));

        double innerInset = SetSquareModel.ScaleBandDepthDip;
        double inFit = innerInset * fit;
        // Dividing inFit by fit turns the band depth back into the model-space value that
        // GetInsetLocalVertices expects.
        SetSquareGeometry.GetInsetLocalVertices(tmp, inFit / fit, out Point outerR, out Point innerH, out Point innerV);
        // The three lines join the right-angle vertex and the two inset points, outlining the
        // scale band.
        _ = root.Children.Add(HLine(ToIcon(outerR), ToIcon(innerH), DividerBrush, TickStroke(1.0 * fit)));
        _ = root.Children.Add(HLine(ToIcon(outerR), ToIcon(innerV), DividerBrush, TickStroke(1.0 * fit)));
        _ = root.Children.Add(HLine(ToIcon(innerH), ToIcon(innerV), DividerBrush, TickStroke(1.0 * fit)));

        double originClear = SetSquareGeometry.GetOriginClearDip(fit);
        SetSquareGeometry.GetAcuteCornerClears(tmp, out double clearH, out double clearV);
        // The clears come back in model units and are scaled by fit into icon space.
        clearH *= fit;
        clearV *= fit;

        // Each leg scale starts at the right-angle vertex past originClear and shows the floor of
        // that leg's length in cm.
        DrawEdgeScale(root, ptR, ptH, ptV, fit, originClear, clearH, true, (int)Math.Floor(tmp.HorizLegCm));
        DrawEdgeScale(root, ptR, ptV, ptH, fit, originClear, clearV, true, (int)Math.Floor(tmp.VertLegCm));

        double ovLen = (ptH - ptV).Length;
        const double pxPerCm = 37.7952755906 * 1.0;
        double pxPerCmIcon = pxPerCm * fit;
        // The hypotenuse scale counts whole cm between the two acute-corner clears. The next line
        // clamps the count at zero.
        int maxOvCm = (int)Math.Floor((ovLen - clearV - clearH) / pxPerCmIcon);
        DrawEdgeScale(root, ptV, ptH, ptR, fit, clearV, clearH, true, Math.Max(0, maxOvCm));

        return root;
    }

    private static Canvas PickerCanvas(double w, double h) {
        var c = new Canvas { Width = w, Height = h };
        c.SnapsToDevicePixels = true;
        c.UseLayoutRounding = true;
        c.IsHitTestVisible = false;
        // Centred alignment lets the card's container centre the fixed 80×80 canvas.
        c.HorizontalAlignment = HorizontalAlignment.Center;
        c.VerticalAlignment = VerticalAlignment.Center;
        return c;
    }

    private static Path FilledTriangle(Point a, Point b, Point cPt, Brush fill, Brush stroke, double strokeTh) {
        var fig = new PathFigure { StartPoint = a, IsClosed = true, IsFilled = true };
        fig.Segments.Add(new LineSegment(b, true));
        fig.Segments.Add(new LineSegment(cPt, true));
        var geo = new PathGeometry();
        geo.Figures.Add(fig);
        return new Path {
            Data = geo,
            Fill = fill,
            Stroke = stroke,
            StrokeThickness = strokeTh,
            StrokeLineJoin = PenLineJoin.Round,
            IsHitTestVisible = false
        };
    }

    /// <summary>
    /// Square caps extend each line end by half its thickness. The name does not restrict
    /// direction, and VLine forwards here unchanged.
    /// </summary>
    private static Line HLine(Point p0, Point p1, Brush brush, double th) => new() {
        X1 = p0.X,
        Y1 = p0.Y,
        X2 = p1.X,
        Y2 = p1.Y,
        Stroke = brush,
        StrokeThickness = th,
        StrokeStartLineCap = PenLineCap.Square,
        StrokeEndLineCap = PenLineCap.Square,
        SnapsToDevicePixels = true,
        IsHitTestVisible = false
    };

    private static Line HLine(double x0, double y0, double x1, double y1, Brush brush, double th)
        => HLine(new Point(x0, y0), new Point(x1, y1), brush, th);

    private static Line VLine(double x0, double y0, double x1, double y1, Brush brush, double th)
        => HLine(x0, y0, x1, y1, brush, th);

    // 边尺刻度计算：沿 e0→e1 从 [scaleStart] 起展开 0…[maxCmLeg] cm 的 mm/cm 刻度。
    private static void DrawEdgeScale(
        Canvas canvas,
        Point e0,
        Point e1,
        Point inwardHint,
        double s,
        double scaleStart,
        double scaleEnd,
        bool drawZeroAtStart,
        int maxCmLeg) {
        var edge = e1 - e0;
        // A degenerate edge gives no axis to measure along.
        if (edge.Length < 0.001) {
            return;
        }

        var axis = edge;
        axis.Normalize();
        // The third vertex serves as the inward hint, so ticks grow into the triangle rather than
        // outside it.
        Vector n = RulerGeometry.GetEdgeInwardNormal(e0, e1, inwardHint);

        const double pxPerCmBase = 37.7952755906;
        double pxPerCm = pxPerCmBase * s;
        const double lenCm = 15.0;
        double len1 = lenCm * s;
        double len05 = 11.0 * s;
        double len01 = 7.0 * s;
        const double offsetCm = 4.0;
        // Ticks start 4·s in from the edge. Lengths are 15·s at cm marks, 11·s at 5 mm marks and
        // 7·s at mm marks, and the zero tick is 13.2·s.
        double offsetPx = offsetCm * s;
        double offset05 = 12.0 * s * 1.1;

        double origin = scaleStart;
        double usableEnd = origin + (maxCmLeg * pxPerCm);
        double scaleLen = usableEnd - origin;
        // A count of zero or less gives a scale shorter than 0.3 cm, so nothing is drawn, not even
        // the zero tick.
        if (scaleLen < pxPerCm * 0.3) {
            return;
        }

        int cmLeg = Math.Max(0, maxCmLeg);
        int mmSteps = cmLeg * 10;
        if (drawZeroAtStart) {
            var p = e0 + (axis * origin) + (n * offsetPx);
            var q = p + (n * offset05);
            _ = canvas.Children.Add(HLine(p, q, TickBrush, TickStroke(1.1 * s)));
        }

        // Multiples of 10 are skipped because the cm loop draws them. The small epsilon keeps the
        // final tick despite rounding.
        for (int i = 1; i < mmSteps; i++) {
            if (i % 10 == 0) {
                continue;
            }

            double along = origin + (i * pxPerCm / 10.0);
            if (along > usableEnd + 0.000001) {
                break;
            }

            bool isFive = i % 5 == 0;
            double len = isFive ? len05 : len01;
            var p = e0 + (axis * along) + (n * offsetPx);
            var q = p + (n * len);
            _ = canvas.Children.Add(HLine(p, q, TickBrush, TickStroke((isFive ? 1.0 : 0.8) * s)));
        }

        // Starts at 1 because the zero tick above already marks the origin.
        for (int cm = 1; cm <= cmLeg; cm++) {
            double along = origin + (cm * pxPerCm);
            if (along > usableEnd + 0.000001) {
                break;
            }

            var p = e0 + (axis * along) + (n * offsetPx);
            var q = p + (n * len1);
            _ = canvas.Children.Add(HLine(p, q, TickBrush, TickStroke(1.35 * s)));
        }
    }

}
