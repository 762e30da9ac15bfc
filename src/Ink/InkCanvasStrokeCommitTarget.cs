/*
 * Adds each finished stroke to an InkCanvas and then hands it to an optional callback. Before it
 * is added, ApplyHidLift may replace a non-highlighter stroke's points with a rebuild from lifted
 * HID points, which are looked up by the stroke's first point. It also gives the stroke cloned
 * attributes with Height equal to Width, and wraps it when a committed glass color is found. The
 * returned stroke, which is not always the argument, is the one that lands on the canvas and
 * reaches the callback.
 */
using System;
using System.Collections.Generic;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using CalmeFen.HidDevice;

namespace CalmeFen.Ink;

/// <summary>
/// Commits finished ink strokes to a <see cref="System.Windows.Controls.InkCanvas"/>.<br/>
/// </summary>
public sealed class InkCanvasStrokeCommitTarget : IInkStrokeCommitTarget
{
    private readonly InkCanvas _canvas;
    private readonly Action<Stroke>? _afterAdd;

    /// <summary>
    /// afterAdd may be null, in which case AddCommittedStroke stops right after adding to the
    /// canvas.
    /// </summary>
    public InkCanvasStrokeCommitTarget(InkCanvas canvas, Action<Stroke>? afterAdd = null)
    {
        _canvas = canvas ?? throw new ArgumentNullException(nameof(canvas));
        _afterAdd = afterAdd;
    }
    public void AddCommittedStroke(Stroke stroke)
    {
        if (stroke == null)
            throw new ArgumentNullException(nameof(stroke));

        stroke = ApplyHidLift(stroke);
        _canvas.Strokes.Add(stroke);
        if (_afterAdd == null)
            return;
        // Any exception from the callback is discarded, so the stroke stays on the canvas whatever
        // the callback does.
        try
        {
            _afterAdd(stroke);
        }
        catch (Exception)
        {
        }
    }


    /// <summary>
    /// If lifted HID points were recorded for the stroke's first point, rebuilds the stroke<br/>
    /// geometry from them (highlighter strokes are left unchanged).
    /// </summary>
    internal static Stroke ApplyHidLift(Stroke stroke)
    {
        // Highlighters and strokes with no points return untouched, before any lifted-point lookup
        // is made for them.
        if (stroke.DrawingAttributes?.IsHighlighter == true)
            return stroke;

        StylusPointCollection? points = stroke.StylusPoints;
        if (points == null || points.Count < 1)
            return stroke;

        LiftedStroke? lifted = HidLiftedStrokePoints.TakeForPreviewStart(
            points[0].X,
            points[0].Y);
        if (lifted == null)
            return stroke;

        List<StylusPoint> inkPoints = lifted.Points;
        // A stroke with no drawing attributes falls back to a width of 3.0 for the rebuild.
        double width = stroke.DrawingAttributes?.Width ?? 3.0;
        List<StylusPoint>? rebuilt = null;

        try
        {
            rebuilt = InkWaterWidth.RebuildSmoothed(inkPoints, applyTaper: true, width, lifted.Packets);
            // A rebuild with fewer than two points, like one that throws, leaves the stroke's
            // original points in place and passes null to DumpFit.
            if (rebuilt.Count < 2)
            {
                rebuilt = null;
            }
            else
            {
                var updated = new StylusPointCollection();
                foreach (StylusPoint sp in rebuilt)
                    updated.Add(sp);
                stroke.StylusPoints = updated;
            }
        }
        catch (Exception)
        {
            rebuilt = null;
        }

        InkWaterWidth.DumpFit(rebuilt, width, lifted.Packets);

        // These steps run even when the rebuild failed, so a lifted stroke always gets Height set
        // equal to Width.
        DrawingAttributes? src = stroke.DrawingAttributes;
        if (src == null)
            return stroke;

        // Keep Height equal to Width and preserve any highlight
        // color recovered during preview merge.
        DrawingAttributes cfg = src.Clone();
        // The clone is edited and then assigned, so any other stroke sharing the old attributes
        // object is left unchanged.
        bool hadGlassColor = GlassInkStroke.TryCommittedColor(cfg, out System.Windows.Media.Color glassCommittedColor);
        if (hadGlassColor)
            cfg.Color = glassCommittedColor;

        cfg.Height = cfg.Width;
        stroke.DrawingAttributes = cfg;

        return hadGlassColor
            ? GlassInkStroke.Wrap(stroke)
            : stroke;
    }
}
