/*
 * Draws the protractor's static scale into one DrawingVisual: degree ticks, radial guides every
 * 10°, two opposed label rings, a divider arc and the baseline. Geometry is expressed relative to
 * an origin point passed in by the caller, using the same 0° = left, 90° = up convention as
 * ProtractorGeometry. Static caches hold frozen pens and formatted labels, which are shared by
 * every protractor. Tick segments are grouped by weight and drawn as one frozen geometry per group
 * to keep draw calls few.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CalmeFen.Ruler;

/// <summary>
/// A lightweight host that holds a single DrawingVisual and ignores hit tests, so pointer input
/// passes through to the elements beneath.
/// </summary>
internal sealed class ProtractorTickVisualHost : FrameworkElement
{
    private readonly VisualCollection _children;
    private readonly DrawingVisual _visual = new();
    /// <summary>
    /// Remains 1.0 until the first size change reads the real DPI, so labels drawn earlier are
    /// formatted at 1.0.
    /// </summary>
    private double _cachedPixelsPerDip = 1.0;

    public ProtractorTickVisualHost()
    {
        _children = new VisualCollection(this) { _visual };
        IsHitTestVisible = false;
    }

    protected override int VisualChildrenCount => _children.Count;

    protected override Visual GetVisualChild(int index) => _children[index];

    protected override void OnRenderSizeChanged(SizeChangedInfo sizeInfo)
    {
        base.OnRenderSizeChanged(sizeInfo);
        _cachedPixelsPerDip = VisualTreeHelper.GetDpi(this).PixelsPerDip;
    }

    public void Redraw(ProtractorModel model, Point originLocal)
    {
        ProtractorTickRenderer.Redraw(_visual, model, originLocal, _cachedPixelsPerDip);
    }
}

internal static class ProtractorTickRenderer
{
    private static readonly Brush TickBrush = Brushes.Black;
    private static readonly Brush RadialBrush = new SolidColorBrush(Color.FromArgb(0x99, 0x50, 0x50, 0x50));
    private static readonly Brush DividerBrush = new SolidColorBrush(Color.FromArgb(0x66, 0x66, 0x66, 0x66));
    private static readonly PenCache TickPens = new(TickBrush);
    private static readonly PenCache RadialPens = new(RadialBrush);
    private static readonly PenCache DividerPens = new(DividerBrush);
    private static readonly Typeface LabelTypeface = new("Segoe UI");
    private static readonly LabelLruCache LabelCache = new();

    /// <summary>
    /// RenderOpen replaces the visual's previous content. Later calls paint over earlier ones, so
    /// the baseline ends on top.
    /// </summary>
    public static void Redraw(DrawingVisual visual, ProtractorModel model, Point originLocal, double pixelsPerDip)
    {
        using var dc = visual.RenderOpen();
        var s = model.Scale;
        var r = model.DisplayRadiusDip;

        DrawRulerDivisionBand(dc, originLocal, r, s);
        DrawRadialGuides(dc, originLocal, r, s);
        DrawScaleLabels(dc, originLocal, r, s, pixelsPerDip, outerScale: true);
        DrawScaleDividerArc(dc, originLocal, r, ProtractorModel.InnerScaleDividerInsetDip, s);
        DrawScaleLabels(dc, originLocal, r, s, pixelsPerDip, outerScale: false);
        DrawBaseline(dc, originLocal, r, s);
    }

    private static void DrawRadialGuides(DrawingContext dc, Point origin, double r, double s)
    {
        // Draws 19 lines, one every 10°, from 52·Scale out to r − 71·Scale; at Scale 1 and radius
        // 340 that is 52 to 269. When the radius is too small, the outer end is forced 2·Scale
        // past the inner one, so each line keeps a minimum length.
        var pen = RadialPens.Get(0.85 * s);
        var innerR = ProtractorModel.RadialGuideInnerInsetDip * s;
        var outerR = r - ProtractorModel.RadialGuideOuterInsetDip * s;
        if (outerR <= innerR + 2 * s)
        {
            outerR = innerR + 2 * s;
        }

        for (var deg = 0; deg <= 180; deg += 10)
        {
            var inner = LocalArcPoint(origin, innerR, deg);
            var outer = LocalArcPoint(origin, outerR, deg);
            dc.DrawLine(pen, inner, outer);
        }
    }

    private static void DrawScaleDividerArc(DrawingContext dc, Point origin, double r, double insetDip, double s)
    {
        // The divider sits 37·Scale inside the rim, between the two label rings. It is skipped
        // when that radius is under 1 DIP.
        var dividerR = r - insetDip * s;
        if (dividerR < 1)
        {
            return;
        }

        var left = LocalArcPoint(origin, dividerR, 0);
        var right = LocalArcPoint(origin, dividerR, 180);
        var geo = new StreamGeometry();
        using (var geoDc = geo.Open())
        {
            geoDc.BeginFigure(left, isFilled: false, isClosed: false);
            // With screen Y pointing down, a clockwise sweep from the left end passes through the
            // top, which draws the upper half of the circle.
            geoDc.ArcTo(
                right,
                new Size(dividerR, dividerR),
                0,
                isLargeArc: false,
                sweepDirection: SweepDirection.Clockwise,
                isStroked: true,
                isSmoothJoin: false);
        }

        geo.Freeze();
        dc.DrawGeometry(null, DividerPens.Get(1.0 * s), geo);
    }

    private static void DrawScaleLabels(
        DrawingContext dc,
        Point origin,
        double r,
        double s,
        double pixelsPerDip,
        bool outerScale)
    {
        // The outer ring sits 23·Scale inside the rim and reads 0→180 from left to right. The
        // inner ring sits at 51·Scale and shows 180 − deg, so it reads in the opposite direction.
        var labelBand = (outerScale ? ProtractorModel.OuterLabelBandDip : ProtractorModel.InnerLabelBandDip) * s;
        var fontSize = ProtractorModel.TickLabelFontSizeDip * s;

        for (var deg = 0; deg <= 180; deg += 10)
        {
            var labelValue = outerScale ? deg : 180 - deg;
            // At 0° and 180° a label centered on the arc would straddle the baseline, so these two
            // are lifted to rest on it.
            if (deg == 0 || deg == 180)
            {
                DrawBaselineEndLabel(dc, origin, r, labelBand, labelValue, deg, fontSize, pixelsPerDip);
                continue;
            }

            var labelCenter = LocalArcPoint(origin, r - labelBand, deg);
            DrawRotatedLabel(dc, labelValue.ToString(CultureInfo.InvariantCulture), labelCenter, deg, fontSize, pixelsPerDip);
        }
    }

    private static void DrawBaselineEndLabel(
        DrawingContext dc,
        Point origin,
        double r,
        double labelBand,
        int labelValue,
        int deg,
        double fontSize,
        double pixelsPerDip)
    {
        var edge = LocalArcPoint(origin, r - labelBand, deg);
        var text = labelValue.ToString(CultureInfo.InvariantCulture);
        // At the ends this gives -90° or +90°, turning the text to stand along the radius.
        var rotateDeg = deg - 90.0;
        if (rotateDeg is > 90 or < -90)
        {
            rotateDeg += 180.0;
        }

        var bottomExtent = GetRotatedBottomExtent(GetLabel(text, fontSize, pixelsPerDip), rotateDeg);
        // The label's X is kept, and its center is raised by the lowest point of its rotated box.
        // For a rotation of ±90° that is half the text width, so the text just touches the
        // baseline.
        var center = new Point(edge.X, origin.Y - bottomExtent);
        DrawRotatedLabelAt(dc, text, center, rotateDeg, fontSize, pixelsPerDip);
    }

    private static void DrawRulerDivisionBand(DrawingContext dc, Point origin, double r, double s)
    {
        // Ticks hang inward from r − 3·Scale, and none may reach past r − 19·Scale, which is the
        // label band plus a 4·Scale gap.
        var outerScaleR = r - ProtractorModel.RulerBandOuterInsetDip * s;
        var innerScaleR = r - ProtractorModel.OuterLabelBandDip * s;
        var innerLimit = innerScaleR + ProtractorModel.RulerBandAfterLabelGapDip * s;
        var maxDepth = ProtractorModel.OuterMajorTickDepthDip * s;
        var minorDepth = 9.0 * s;
        var halfDepth = 6.0 * s;

        var batchTicks = new List<(Point A, Point B)>(200);
        var batchHalfTicks = new List<(Point A, Point B)>(40);
        var batchMajorTicks = new List<(Point A, Point B)>(20);

        for (var deg = 0; deg <= 180; deg++)
        {
            var isMajor = deg % 10 == 0;
            var isHalf = deg % 5 == 0;
            // Every tenth degree gets 12·Scale, every fifth 9·Scale and all others 6·Scale, giving
            // 19, 18 and 144 ticks across 0–180. The major test runs first because multiples of 10
            // are also multiples of 5.
            var depth = isMajor ? maxDepth : isHalf ? minorDepth : halfDepth;
            var innerLimitR = outerScaleR - depth;
            if (innerLimitR < innerLimit)
            {
                innerLimitR = innerLimit;
            }

            // When clamping leaves a tick under half a DIP long, it is dropped rather than drawn
            // as a dot.
            if (innerLimitR >= outerScaleR - 0.5)
            {
                continue;
            }

            var outer = LocalArcPoint(origin, outerScaleR, deg);
            var inner = LocalArcPoint(origin, innerLimitR, deg);
            (isMajor ? batchMajorTicks : isHalf ? batchHalfTicks : batchTicks).Add((inner, outer));
        }

        // Three grouped draws, with widths of 0.55, 0.9 and 1.2 times Scale, replace 181 separate
        // DrawLine calls.
        FlushLines(dc, batchTicks, TickPens.Get(0.55 * s));
        FlushLines(dc, batchHalfTicks, TickPens.Get(0.9 * s));
        FlushLines(dc, batchMajorTicks, TickPens.Get(1.2 * s));
    }

    private static void DrawBaseline(DrawingContext dc, Point origin, double r, double s)
    {
        // Spans the full diameter through the origin, so it passes under both end labels.
        var left = new Point(origin.X - r, origin.Y);
        var right = new Point(origin.X + r, origin.Y);
        dc.DrawLine(TickPens.Get(1.0 * s), left, right);
    }

    private static void DrawRotatedLabel(
        DrawingContext dc,
        string text,
        Point center,
        int deg,
        double fontSize,
        double pixelsPerDip)
    {
        // Subtracting 90 turns the text tangent to the arc; for 30° the rotation is -60°. The flip
        // keeps any angle outside ±90° upright.
        var rotateDeg = deg - 90.0;
        if (rotateDeg is > 90 or < -90)
        {
            rotateDeg += 180.0;
        }

        DrawRotatedLabelAt(dc, text, center, rotateDeg, fontSize, pixelsPerDip);
    }

    private static void DrawRotatedLabelAt(
        DrawingContext dc,
        string text,
        Point center,
        double rotateDeg,
        double fontSize,
        double pixelsPerDip)
    {
        var ft = GetLabel(text, fontSize, pixelsPerDip);

        var w = ft.Width;
        var h = ft.Height;
        var halfW = w * 0.5;
        var halfH = h * 0.5;
        // The translate is pushed before the rotate so the rotation turns about the label's
        // center, and the text is offset by half its size to center on that point. The two Pops
        // must match the two Pushes.
        dc.PushTransform(new TranslateTransform(center.X, center.Y));
        dc.PushTransform(new RotateTransform(rotateDeg));
        dc.DrawText(ft, new Point(-halfW, -halfH));
        dc.Pop();
        dc.Pop();
    }

    /// <summary>
    /// Rotates the four corners of the text box, centered on the origin, and returns the largest Y,
    /// which is how far the box reaches below its center.
    /// </summary>
    private static double GetRotatedBottomExtent(FormattedText ft, double rotateDeg)
    {
        var halfW = ft.Width * 0.5;
        var halfH = ft.Height * 0.5;
        var rad = rotateDeg * Math.PI / 180.0;
        var cos = Math.Cos(rad);
        var sin = Math.Sin(rad);
        var corners = new[]
        {
            (-halfW, -halfH),
            (halfW, -halfH),
            (halfW, halfH),
            (-halfW, halfH),
        };

        var maxY = double.NegativeInfinity;
        foreach (var (ox, oy) in corners)
        {
            var y = -ox * sin + oy * cos;
            if (y > maxY)
            {
                maxY = y;
            }
        }

        return maxY;
    }

    private static Point LocalArcPoint(Point origin, double radius, double angleDeg)
    {
        var rad = angleDeg * Math.PI / 180.0;
        // Matches ProtractorGeometry.GetLocalPointOnArc, offset by the origin and not by (0,0).
        return new Point(origin.X - radius * Math.Cos(rad), origin.Y - radius * Math.Sin(rad));
    }

    private static void FlushLines(DrawingContext dc, List<(Point A, Point B)> lines, Pen pen)
    {
        if (lines.Count == 0)
        {
            return;
        }

        // Each segment becomes its own open figure in one frozen geometry, so a whole group
        // strokes with a single pen in one call. An empty list draws nothing.
        var geo = new StreamGeometry();
        using (var geoDc = geo.Open())
        {
            foreach (var (a, b) in lines)
            {
                geoDc.BeginFigure(a, isFilled: false, isClosed: false);
                geoDc.LineTo(b, isStroked: true, isSmoothJoin: false);
            }
        }

        geo.Freeze();
        dc.DrawGeometry(null, pen, geo);
    }

    private static FormattedText GetLabel(string text, double fontSize, double pixelsPerDip)
    {
        // Sizes are rounded to thousandths for the key: a 14 DIP font at Scale 1.5 becomes 21000.
        // The text itself is formatted with the invariant culture, while FormattedText is given
        // CurrentCulture.
        var fontKey = (int)Math.Round(fontSize * 1000);
        var dpiKey = (int)Math.Round(pixelsPerDip * 1000);
        var key = (text, fontKey, dpiKey);
        if (LabelCache.TryGet(key, out var cached))
        {
            return cached;
        }

        var ft = new FormattedText(
            text,
            CultureInfo.CurrentCulture,
            System.Windows.FlowDirection.LeftToRight,
            LabelTypeface,
            fontSize,
            TickBrush,
            pixelsPerDip);
        LabelCache.Set(key, ft);
        return ft;
    }

    /// <summary>
    /// The dictionary gives lookups and the linked list keeps recency, with the newest at the front
    /// and the oldest at the back. It holds at most 128 entries, and removing by value walks that
    /// list.
    /// </summary>
    private sealed class LabelLruCache
    {
        private const int MaxEntries = 128;
        private readonly Dictionary<(string Text, int FontKey, int DpiKey), FormattedText> _entries = new();
        private readonly LinkedList<(string Text, int FontKey, int DpiKey)> _lruKeys = new();

        public bool TryGet((string Text, int FontKey, int DpiKey) key, out FormattedText value)
        {
            if (!_entries.TryGetValue(key, out value!))
            {
                return false;
            }

            // A hit moves the key to the front, so labels drawn on every redraw are not evicted.
            Touch(key);
            return true;
        }

        public void Set((string Text, int FontKey, int DpiKey) key, FormattedText value)
        {
            if (_entries.ContainsKey(key))
            {
                _entries[key] = value;
                Touch(key);
                return;
            }

            // Evicts from the back until there is room, then inserts at the front. A key already
            // present is replaced in place instead, so the count does not grow.
            while (_entries.Count >= MaxEntries && _lruKeys.Last is not null)
            {
                EvictOldest();
            }

            _entries[key] = value;
            _lruKeys.AddFirst(key);
        }

        private void Touch((string Text, int FontKey, int DpiKey) key)
        {
            _lruKeys.Remove(key);
            _lruKeys.AddFirst(key);
        }

        private void EvictOldest()
        {
            if (_lruKeys.Last is null)
            {
                return;
            }

            var key = _lruKeys.Last.Value;
            _lruKeys.RemoveLast();
            _entries.Remove(key);
        }
    }

    private sealed class PenCache
    {
        private readonly Brush _brush;
        private readonly Dictionary<int, Pen> _pens = new();

        public PenCache(Brush brush)
        {
            _brush = brush;
            if (_brush.CanFreeze)
            {
                _brush.Freeze();
            }
        }

        public Pen Get(double thickness)
        {
            // Thicknesses are keyed to thousandths, so 0.55·1.5 and 0.825 share one pen. Pens are
            // frozen once they are created, and the brush is frozen in the constructor.
            var key = (int)Math.Round(thickness * 1000);
            if (!_pens.TryGetValue(key, out var pen))
            {
                pen = new Pen(_brush, thickness);
                if (pen.CanFreeze)
                {
                    pen.Freeze();
                }

                _pens[key] = pen;
            }

            return pen;
        }
    }
}
