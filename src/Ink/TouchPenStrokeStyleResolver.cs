using System.Collections.Generic;
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Media;

namespace CalmeFen.Ink;

/// <summary>Hardware stylus strokes: choose small vs large pen from per-touch geometry.</summary>
public static class TouchPenStrokeStyleResolver
{
    /// <summary>
    /// Builds per-stroke attributes for dual-pen gestures.
    /// The first-point <c>objectId</c> supplies both thickness and rendered color via snapshot lookup.
    /// IDs <c>1</c> = small pen, <c>2</c> = large pen.
    /// When the hardware id path matches, diameter is not consulted. Otherwise, fall back to the contact diameter
    /// threshold.
    /// Returns null to keep the caller's shared <c>DrawingAttributes</c>.
    /// </summary>
    public static DrawingAttributes? ResolveStrokeDrawingAttributesForStylusDown(
        WetInkPenStyleSnapshot? snap,
        int stylusDeviceId,
        IReadOnlyList<StylusPoint>? downPoints,
        bool trustFirmwareObjectIds = false,
        int tabletDeviceId = -1)
    {
        // Null means keep the shared attributes: no snapshot, dual-pen off, or stylus device 0.
        if (snap == null || !snap.EnableDualPenByContact || stylusDeviceId == 0)
            return null;
        if (downPoints == null || downPoints.Count < 1)
            return null;

        var p0 = downPoints[0];

        // Hardware ids are read only when trusted or when the tablet name matches a configured
        // product. Otherwise only the diameter threshold applies.
        if ((trustFirmwareObjectIds || TouchContactDeciMmToCanvasDip.MatchesConnectedProductName(
                tabletDeviceId,
                snap.ConnectedTouchProductNames))
            && TouchStylusContactFeatures.TryGetHardwarePenKind(p0, out var kind, out _))
        {
            // Object id 0 (finger) also maps to the large pen, so it never reaches the diameter
            // check.
            if (kind == StylusHardwarePenKind.SmallPen)
                return BuildStrokeDrawingAttributes(snap, useSmallPen: true);
            if (kind == StylusHardwarePenKind.LargePen)
                return BuildStrokeDrawingAttributes(snap, useSmallPen: false);
        }

        // With no positive threshold, the caller's shared attributes are kept.
        if (!snap.ContactDiameterThreshold.HasValue || snap.ContactDiameterThreshold.Value <= 0)
            return null;

        if (!TouchStylusContactFeatures.TryGetContactDiameterMaxSide(downPoints, out var diameter) || diameter <= 0)
            return null;

        var thr = snap.ContactDiameterThreshold.Value;
        // At or above threshold -> large pen; below -> small pen.
        var useSmallPen = diameter < thr;
        return BuildStrokeDrawingAttributes(snap, useSmallPen);
    }

    private static DrawingAttributes BuildStrokeDrawingAttributes(WetInkPenStyleSnapshot snap, bool useSmallPen)
    {
        // Cloned so the snapshot template is never changed.
        var attrs = snap.TemplateClone.Clone();
        var w = useSmallPen ? snap.SmallPenWidthDip : snap.LargePenWidthDip;
        var col = useSmallPen ? snap.SmallPenColor : snap.LargePenColor;
        // Clamped to 0.05–20 DIP and used for both width and height, so the ellipse tip stays
        // round.
        w = Math.Clamp(w, 0.05f, 20f);
        attrs.Width = w;
        attrs.Height = w;
        attrs.Color = col;
        attrs.StylusTip = StylusTip.Ellipse;
        attrs.IgnorePressure = false;
        return attrs;
    }
}
