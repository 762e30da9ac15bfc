/*
 * Draws a set-square's centimetre scale along each of its three triangle edges into a
 * DrawingVisual, followed by faint divider lines inside the scale bands. Redraw gets the
 * triangle's corners and corner clearances from SetSquareGeometry and calls DrawEdgeScale once per
 * edge. DrawEdgeScale gathers tick segments into shared static buffers and draws cm labels as it
 * goes. FlushLines then emits each tick kind as one frozen StreamGeometry. Formatted labels and
 * pens are cached by rounded size, DPI and thickness, so repeated redraws at the same scale reuse
 * them.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;
using System.Windows.Media;

namespace CalmeFen.Ruler
{
    /// <summary>
    /// Draws the set-square scale marks (0.1 cm, 0.5 cm and cm ticks with
    /// cm labels) along the two legs and the hypotenuse of the triangle,
    /// plus faint divider lines at the inner edge of the scale bands.
    /// </summary>
    internal static class SetSquareTickRenderer
    {
        private static readonly Brush BlackBrush = Brushes.Black;
        /// <summary>
        /// Pens for ticks and labels; PenCache freezes the brush it is given in its constructor.
        /// </summary>
        private static readonly PenCache Pens = new(BlackBrush);
        /// <summary>
        /// Divider pens use a separate semi-transparent grey brush, which also gets frozen by its
        /// PenCache.
        /// </summary>
        private static readonly PenCache DividerPens = new(new SolidColorBrush(
            Color.FromArgb(0x66, 0x66, 0x66, 0x66)));
        private static readonly Typeface LabelTypeface = new("Segoe UI");
        private static readonly LabelLruCache LabelCache = new();

        // Reused per-edge tick-line buffers, so a redraw allocates no per-frame
        // lists. Cleared at the start of each DrawEdgeScale call.
        private static readonly List<(Point A, Point B)> MinorLines = new(512);
        /// <summary>
        /// These buffers are shared by every DrawEdgeScale call, so each call empties them first
        /// and flushes them before it returns.
        /// </summary>
        private static readonly List<(Point A, Point B)> HalfLines = new(128);
        private static readonly List<(Point A, Point B)> MajorLines = new(64);
        private static readonly List<(Point A, Point B)> ZeroLines = new(4);

        public static void Redraw(DrawingVisual visual, SetSquareModel model, double pixelsPerDip)
        {
            // RenderOpen replaces whatever the visual held before, and disposing the context at
            // the end of the using block commits the new drawing.
            using (DrawingContext dc = visual.RenderOpen())
            {
                double s = model.Scale;
                SetSquareGeometry.GetLocalVertices(model, out Point a, out Point b, out Point c);

                // Edge a–b carries the horizontal leg scale; it starts past the
                // origin corner clearance and stops before the acute corner.
                double originClearDip = SetSquareGeometry.GetOriginClearDip(s);
                SetSquareGeometry.GetAcuteCornerClears(model, out double clearA0, out double clearB0);
                // Each edge call passes the triangle's third vertex as the inward hint, so ticks
                // and labels point into the triangle.
                DrawEdgeScale(dc, a, b, c, s,
                    scaleStart: originClearDip, scaleEnd: clearA0,
                    drawZeroAtStart: true, model.HorizLegCm, pixelsPerDip);
                // Edge a–c carries the vertical leg scale.
                DrawEdgeScale(dc, a, c, b, s,
                    scaleStart: originClearDip, scaleEnd: clearB0,
                    drawZeroAtStart: true, model.VertLegCm, pixelsPerDip);
                // Edge c–b (hypotenuse) runs between the two acute corner clearances.
                DrawEdgeScale(dc, c, b, a, s,
                    scaleStart: clearB0, scaleEnd: clearA0,
                    drawZeroAtStart: true, maxCmLeg: HypMaxCmLeg(b, c, clearA0, clearB0, s), pixelsPerDip);

                // Faint lines mark the inner edge of the scale bands.
                DrawScaleDividers(dc, model, s);
            }
        }

        /// <summary>Length in cm available on the hypotenuse between its
        /// two corner clearances.</summary>
        private static double HypMaxCmLeg(Point b, Point c, double clearB, double clearC, double s)
        {
            // Euclidean length of the hypotenuse in local DIPs.
            double edgeLen = Math.Sqrt(
                (b.X - c.X) * (b.X - c.X) + (b.Y - c.Y) * (b.Y - c.Y));
            double cmPix = 37.7952755906 * s;
            // Both corner clearances are subtracted and the rest is converted to centimetres,
            // clamped at 0. At s = 1, a 400 DIP edge with clearances of 20 and 30 gives (400 − 50)
            // / 37.795 ≈ 9.26 cm.
            return Math.Max(0, (edgeLen - clearC - clearB) / cmPix);
        }

        private static void DrawScaleDividers(
            DrawingContext dc, SetSquareModel model, double s)
        {
            double inset = SetSquareModel.ScaleBandDepthDip * s;
            // Vertices are moved inward by the band depth times scale, so each divider sits along
            // the inner side of one scale band.
            SetSquareGeometry.GetInsetLocalVertices(model, inset, out Point a, out Point b, out Point c);
            Pen divider = DividerPens.Get(1.0 * s);
            dc.DrawLine(divider, a, b);
            dc.DrawLine(divider, a, c);
            dc.DrawLine(divider, b, c);
        }

        /// <summary>
        /// Tick positions are measured as distances along the edge from e0, starting at scaleStart
        /// and ending at scaleStart plus maxCmLeg centimetres. Each tick begins tickInset from the
        /// edge and runs along the inward normal n.
        /// </summary>
        private static void DrawEdgeScale(
            DrawingContext dc,
            Point e0, Point e1,
            Point inwardHint,
            double s,
            double scaleStart,
            double scaleEnd,
            bool drawZeroAtStart,
            double maxCmLeg,
            double pixelsPerDip)
        {
            Vector along = e1 - e0;
            double edgeLen = Math.Sqrt(along.X * along.X + along.Y * along.Y);
            // A near-zero edge is skipped, because dividing by its length to get the unit vector
            // would blow up.
            if (edgeLen < 0.001)
            {
                return;
            }

            double ux = along.X / edgeLen;
            double uy = along.Y / edgeLen;
            Vector n = RulerGeometry.GetEdgeInwardNormal(e0, e1, inwardHint);

            double cmPix = 37.7952755906 * s;
            double minorLen = 6.0 * s;
            double halfLen = 10.0 * s;
            double majorLen = 14.0 * s;
            double tickInset = 4.0 * s;
            double fontSize = 14.0 * s;
            double zeroLen = 12.0 * s;
            double labelGap = 1.0 * s;

            double first = scaleStart;
            double last = edgeLen - scaleEnd;
            double maxOffset = maxCmLeg * cmPix;
            double end = first + maxOffset;
            // When less than 0.3 cm fits between the clearances (about 11.3 DIP at s = 1), nothing
            // is drawn on this edge, not even the zero tick.
            if (last - first < cmPix * 0.3)
            {
                return;
            }

            // The 1e-6 nudge keeps floating-point results such as 29.999999 from flooring one
            // tenth short: maxCmLeg 2.9999999 still gives maxTenth 30 and maxCm 3.
            int maxCm = Math.Max(0, (int)Math.Floor(maxCmLeg + 1e-6));
            int maxTenth = Math.Max(0, (int)Math.Floor(maxCmLeg * 10 + 1e-6));
            // Label centres sit this far along n plus half the label height: 4 + 14 + 1 = 19 DIP
            // at s = 1, just past the end of a major tick.
            double labelMargin = tickInset + majorLen + labelGap;

            // Collect ticks by kind into reused buffers and draw each kind
            // as a single geometry at the end.
            MinorLines.Clear();
            HalfLines.Clear();
            MajorLines.Clear();
            ZeroLines.Clear();

            if (drawZeroAtStart)
            {
                // The zero tick sits at scaleStart and is longer (12·s) and thicker than minor
                // ticks.
                Point zeroBase = new(
                    e0.X + ux * first,
                    e0.Y + uy * first);
                Point zeroInner = new(
                    zeroBase.X + n.X * tickInset,
                    zeroBase.Y + n.Y * tickInset);
                Point zeroOuter = new(
                    zeroInner.X + n.X * zeroLen,
                    zeroInner.Y + n.Y * zeroLen);
                ZeroLines.Add((zeroInner, zeroOuter));
            }

            // Minor (0.1 cm) and half (0.5 cm) ticks.
            for (int i = 1; i < maxTenth; i++)
            {
                // The loop covers tenths 1 through maxTenth − 1. For maxCmLeg 5.0 that is i =
                // 1…49, skipping 10, 20, 30 and 40, which the major loop draws.
                if (i % 10 == 0)
                {
                    continue; // integer cms get majors only
                }
                // At s = 1, i = 3 lands 3 × 3.7795 ≈ 11.34 DIP past first.
                double offset = first + i * cmPix / 10.0;
                if (offset > end + 1e-6)
                {
                    break;
                }

                // Every fifth tenth (0.5, 1.5, …) becomes a 10·s half tick; the others are 6·s
                // minor ticks.
                bool half = i % 5 == 0;
                double tickLen = half ? halfLen : minorLen;
                Point p = new(
                    e0.X + ux * offset,
                    e0.Y + uy * offset);
                Point tickInner = new(
                    p.X + n.X * tickInset,
                    p.Y + n.Y * tickInset);
                Point tickOuter = new(
                    tickInner.X + n.X * tickLen,
                    tickInner.Y + n.Y * tickLen);

                (half ? HalfLines : MinorLines).Add((tickInner, tickOuter));
            }

            // Major (cm) ticks and labels.
            double lastLabelEnd = double.NegativeInfinity;
            for (int cm = 1; cm <= maxCm; cm++)
            {
                double offset = first + cm * cmPix;
                if (offset > end + 1e-6)
                {
                    break;
                }

                string label = cm.ToString(CultureInfo.InvariantCulture);
                FormattedText ft = GetLabel(label, fontSize, pixelsPerDip);
                double halfW = ft.Width * 0.5;
                double halfH = ft.Height * 0.5;
                // If a label would reach back over the start, go past the end, or come within 2·s
                // of the previous label, it is skipped. Its major tick is skipped too, because the
                // continue runs before MajorLines.Add.
                if (offset - halfW < first) // too close to the clear end
                {
                    continue;
                }
                if (offset + halfW > end)
                {
                    continue;
                }
                if (offset - halfW < lastLabelEnd + 2.0 * s)
                {
                    continue;
                }

                Point p = new(
                    e0.X + ux * offset,
                    e0.Y + uy * offset);
                Point inner = new(
                    p.X + n.X * tickInset,
                    p.Y + n.Y * tickInset);
                Point tickOuter = new(
                    inner.X + n.X * majorLen,
                    inner.Y + n.Y * majorLen);
                MajorLines.Add((inner, tickOuter));

                Point pos = new(
                    e0.X + ux * offset + n.X * (labelMargin + halfH),
                    e0.Y + uy * offset + n.Y * (labelMargin + halfH));
                // Labels follow the edge direction, flipped so they stay upright.
                double angleDeg = Math.Atan2(uy, ux) * 180.0 / Math.PI;
                // Atan2 returns −180…180 degrees; an edge pointing leftward, e.g. direction (−1,
                // 0) giving 180°, is turned a further 180° so the text does not read upside down.
                if (angleDeg > 90 || angleDeg < -90)
                {
                    angleDeg += 180;
                }

                // The translate is pushed before the rotate, so the label turns about its own
                // centre at pos; the two Pops undo both.
                dc.PushTransform(new TranslateTransform(pos.X, pos.Y));
                dc.PushTransform(new RotateTransform(angleDeg));
                dc.DrawText(ft, new Point(-halfW, -halfH));
                dc.Pop();
                dc.Pop();
                // Records where this label ends along the edge for the spacing check on the next
                // label.
                lastLabelEnd = offset + halfW;
            }

            // Stroke widths grow with tick importance: minor 0.55, half 0.9, zero 1.0 and major
            // 1.2, all times s.
            FlushLines(dc, ZeroLines, Pens.Get(1.0 * s));
            FlushLines(dc, MinorLines, Pens.Get(0.55 * s));
            FlushLines(dc, HalfLines, Pens.Get(0.9 * s));
            FlushLines(dc, MajorLines, Pens.Get(1.2 * s));
        }

        private static void FlushLines(
            DrawingContext dc, List<(Point A, Point B)> lines, Pen pen)
        {
            if (lines.Count == 0)
            {
                return;
            }
            StreamGeometry g = new();
            using (StreamGeometryContext sg = g.Open())
            {
                // Each segment is its own open, unfilled figure, so a single geometry and a single
                // DrawGeometry call carry every line of one kind.
                foreach ((Point a, Point b) in lines)
                {
                    sg.BeginFigure(a, isFilled: false, isClosed: false);
                    sg.LineTo(b, isStroked: true, isSmoothJoin: false);
                }
            }
            // Freezing makes the geometry read-only before it is handed to the drawing context.
            g.Freeze();
            dc.DrawGeometry(null, pen, g);
        }

        private static FormattedText GetLabel(string text, double fontSize, double pixelsPerDip)
        {
            // Font size and DPI are rounded to thousandths for the key, so for example 14.0002 and
            // 14.0 share one cache entry.
            int sizeKey = (int)Math.Round(fontSize * 1000);
            int dpiKey = (int)Math.Round(pixelsPerDip * 1000);
            (string, int, int) key = (text, sizeKey, dpiKey);
            if (LabelCache.TryGet(key, out FormattedText cached))
            {
                return cached;
            }

            // Label strings are built with the invariant culture, but the text is shaped with the
            // current culture.
            FormattedText ft = new(
                text,
                CultureInfo.CurrentCulture,
                FlowDirection.LeftToRight,
                LabelTypeface,
                fontSize,
                BlackBrush,
                pixelsPerDip);
            LabelCache.Set(key, ft);
            return ft;
        }

        /// <summary>
        /// Bounded LRU cache of formatted cm labels per text, font size and DPI.
        /// </summary>
        private sealed class LabelLruCache
        {
            private const int MaxEntries = 128;

            private readonly Dictionary<(string, int, int), FormattedText> _entries = new();
            private readonly LinkedList<(string, int, int)> _lruKeys = new();

            public bool TryGet((string, int, int) key, out FormattedText value)
            {
                if (!_entries.TryGetValue(key, out value))
                {
                    return false;
                }
                // A hit moves the key to the front, so labels still in use are not evicted.
                Touch(key);
                return true;
            }

            public void Set((string, int, int) key, FormattedText value)
            {
                if (_entries.ContainsKey(key))
                {
                    _entries[key] = value;
                    Touch(key);
                    return;
                }
                // Before adding a new key to a full cache, the oldest entries are evicted until
                // fewer than 128 remain.
                while (_entries.Count >= MaxEntries && _lruKeys.Last != null)
                {
                    EvictOldest();
                }
                _entries[key] = value;
                _lruKeys.AddFirst(key);
            }

            private void Touch((string, int, int) key)
            {
                // LinkedList.Remove by value searches the list, so this costs time linear in the
                // number of entries, at most 128.
                _lruKeys.Remove(key);
                _lruKeys.AddFirst(key);
            }

            private void EvictOldest()
            {
                if (_lruKeys.Last == null)
                {
                    return;
                }

                (string, int, int) old = _lruKeys.Last.Value;
                _lruKeys.RemoveLast();
                _entries.Remove(old);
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
                // Thickness is rounded to thousandths for the key, so widths computed from the
                // same scale reuse one frozen Pen.
                int key = (int)Math.Round(thickness * 1000);
                if (!_pens.TryGetValue(key, out Pen pen))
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
}
