/*
 * Builds and normalises drawing attributes for two tools: an opaque, pressure-aware pen, and a
 * highlighter whose stored color carries an alpha of 80. It also renders a mix of strokes in two
 * passes. Highlighter strokes are grouped by RGB, and each group is drawn as opaque fills inside
 * one pushed opacity layer. Pens are then drawn on top in their own order.
 */
using System.Collections.Generic;
using System.Diagnostics;
using System;
using System.Windows;
using System.Windows.Media;
using System.Windows.Ink;
namespace CalmeFen.Ink;

/// <summary>
/// Fixed stroke tools: pen (opaque, 2 / 4 / 6 px widths) and highlighter<br/>
/// (12 / 16 / 20 px width, drawn opaque inside a layer with ~80/255 opacity).<br/>
/// Pens keep device pressure; highlighters ignore it.
/// </summary>
internal static class InkPenDrawingAttributes
{
    public const byte HighlighterAlpha = 80;

    public const float HighlighterWidthNarrow = 12f;
    public const float HighlighterWidthMid = 16f;
    public const float HighlighterWidthWide = 20f;

    public static Color WithHighlighterAlpha(Color color) =>
        Color.FromArgb(HighlighterAlpha, color.R, color.G, color.B);

    public static Color OpaqueRgb(Color color) =>
        Color.FromArgb(255, color.R, color.G, color.B);

    public static bool RgbEquals(Color a, Color b) =>
        a.R == b.R && a.G == b.G && a.B == b.B;

    /// <summary>
    /// The cut points are the midpoints between presets. For example, 2.9 becomes 2, 4.9 becomes 4,
    /// and anything from 5 upward becomes 6.
    /// </summary>
    public static float SnapPenWidth(float width)
    {
        if (width < 3f)
            return 2f;
        if (width < 5f)
            return 4f;
        return 6f;
    }

    /// <summary>
    /// The thresholds are 14 and 18, so 15 snaps to 16 and 18 snaps to 20.
    /// </summary>
    public static float SnapHighlighterWidth(float width)
    {
        if (width < (HighlighterWidthNarrow + HighlighterWidthMid) / 2f)
            return HighlighterWidthNarrow;
        if (width < (HighlighterWidthMid + HighlighterWidthWide) / 2f)
            return HighlighterWidthMid;
        return HighlighterWidthWide;
    }

    /// <summary>Physical rendered tip extent in ink pixels (width × <see cref="DrawingAttributes.StylusTipTransform"/>).</summary>
    internal static void GetRenderedTipSize(DrawingAttributes da, out double width, out double height)
    {
        Matrix m = da.StylusTipTransform;
        // The scale on each axis is the length of the transform's row vector, so a pure 2× X scale
        // turns a width of 4 into 8. A near-zero scale is treated as 1.
        double sx = Math.Sqrt((m.M11 * m.M11) + (m.M12 * m.M12));
        double sy = Math.Sqrt((m.M21 * m.M21) + (m.M22 * m.M22));
        if (sx < 0.0001)
            sx = 1;
        if (sy < 0.0001)
            sy = 1;
        width = da.Width * sx;
        height = da.Height * sy;
    }

    /// <summary>
    /// 80/255 ≈ 0.314, the opacity pushed once for each highlighter color group.
    /// </summary>
    public static double HighlighterLayerOpacity => HighlighterAlpha / 255.0;

    /// <returns>Opaque pen attributes in the given color.</returns>
    public static DrawingAttributes CreatePen(double width, Color color)
    {
        // A pen width is clamped to 0.05–20. Color alpha is forced to 255.
        width = Math.Clamp(width, 0.05, 20.0);
        return new DrawingAttributes
        {
            Width = width,
            Height = width,
            Color = OpaqueRgb(color),
            StylusTip = StylusTip.Ellipse,
            IgnorePressure = false,
            IsHighlighter = false,
            FitToCurve = false,
        };
    }

    /// <summary>Highlighter attributes with the color's alpha set to <see cref="HighlighterAlpha"/>.</summary>
    public static DrawingAttributes CreateHighlighter(double width, Color color)
    {
        // Highlighters allow up to 80, and their color is stored at alpha 80 rather than opaque.
        width = Math.Clamp(width, 0.05, 80.0);
        return new DrawingAttributes
        {
            Width = width,
            Height = width,
            Color = WithHighlighterAlpha(color),
            StylusTip = StylusTip.Ellipse,
            IgnorePressure = true,
            IsHighlighter = true,
            FitToCurve = false,
        };
    }

    /// <summary>Opaque highlighter fill path for the isolated highlighter overlay layer.</summary>
    public static DrawingAttributes CreateHighlighterFillAttributes(DrawingAttributes source)
    {
        // The copy is opaque and not marked as a highlighter, so it draws solid. The see-through
        // look comes only from the layer opacity, and overlapping fills of one color do not stack.
        var fill = source.Clone();
        fill.Color = OpaqueRgb(fill.Color);
        fill.IsHighlighter = false;
        fill.StylusTip = StylusTip.Ellipse;
        fill.IgnorePressure = true;
        return fill;
    }

    /// <summary>Enforces pen/highlighter presets (width + color) for tool palette.</summary>
    public static void ApplyTo(DrawingAttributes da, double width, Color color, bool highlighter)
    {
        // The preset values are copied onto the existing object instead of replacing it, so anyone
        // holding this DrawingAttributes instance sees the new tool.
        var preset = highlighter
            ? CreateHighlighter(width, color)
            : CreatePen(width, color);

        da.Width = preset.Width;
        da.Height = preset.Height;
        da.Color = preset.Color;
        da.StylusTip = preset.StylusTip;
        da.IgnorePressure = preset.IgnorePressure;
        da.IsHighlighter = preset.IsHighlighter;
        da.FitToCurve = preset.FitToCurve;
    }

    /// <summary>
    /// Pen and highlighter inks are rendered in separate passes.<br/>
    /// Overlapping highlighters are merged per color into one layer so they do not
    /// add alpha together, while pens drawn after highlighters remain on top.
    /// </summary>
    public static void DrawStrokesHighlighterThenPen(DrawingContext dc, IEnumerable<Stroke> strokes)
    {
        List<Stroke>? highlighters = null;
        List<Stroke>? pens = null;

        foreach (Stroke stroke in strokes)
        {
            if (stroke.DrawingAttributes.IsHighlighter)
                (highlighters ??= new List<Stroke>()).Add(stroke);
            else
                (pens ??= new List<Stroke>()).Add(stroke);
        }

        if (highlighters != null)
        {
            // The key ignores alpha. Strokes with the same RGB share one layer and do not darken
            // where they overlap, but different colors each get their own layer and do stack.
            var byColor = new Dictionary<(byte R, byte G, byte B), List<Stroke>>();
            foreach (Stroke s in highlighters)
            {
                Color c = s.DrawingAttributes.Color;
                var key = (c.R, c.G, c.B);
                if (!byColor.TryGetValue(key, out List<Stroke>? list))
                {
                    list = new List<Stroke>();
                    byColor[key] = list;
                }

                list.Add(s);
            }

            foreach (List<Stroke> group in byColor.Values)
            {
                dc.PushOpacity(HighlighterLayerOpacity);
                // Pop runs in finally, so PushOpacity stays balanced even if a group fails. Each
                // stroke has its own try block, so one bad stroke is traced and skipped without
                // dropping the rest of its group.
                try
                {
                    foreach (Stroke s in group)
                    {
                        try
                        {
                            // A clone is drawn, so the stored stroke keeps its highlighter
                            // attributes.
                            var fill = s.Clone();
                            fill.DrawingAttributes = CreateHighlighterFillAttributes(s.DrawingAttributes);
                            fill.Draw(dc);
                        }
                        catch (Exception ex)
                        {
                            Trace.WriteLine($"[Ink] Draw highlighter: {ex.Message}");
                        }
                    }
                }
                finally
                {
                    dc.Pop();
                }
            }
        }

        // All pens are drawn after all highlighters, so a pen stays on top even if it was made
        // before an overlapping highlighter.
        if (pens != null)
        {
            foreach (Stroke s in pens)
            {
                try
                {
                    s.Draw(dc);
                }
                catch (Exception ex)
                {
                    Trace.WriteLine($"[Ink] Draw pen: {ex.Message}");
                }
            }
        }
    }
}
