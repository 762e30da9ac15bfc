/*
 * Reads per-contact data from stylus points. Raw contact width and height come from the Width and
 * Height extended properties. A packed AzimuthOrientation value is split into a 5-bit object id
 * and a rotation. Eraser helpers accept a point only when its id is the rectangle or circle id and
 * its size is at least 1 raw unit, while pen helpers map ids 0, 1 and 2 to a
 * StylusHardwarePenKind. The collection overloads look only at the first point and return false on
 * null or empty input.
 */
using System.Windows;
using System.Windows.Ink;
using System.Windows.Input;

namespace CalmeFen.Ink;

/// <summary>
/// Per-touch geometry from WM_MSGPACK <b>raw</b> contact width / height (deci-mm) and the packed hardware object ID.
/// Geometry-based classification only.
/// </summary>
public static class TouchStylusContactFeatures
{
    /// <summary>
    /// Hardware stylus <c>AzimuthOrientation</c> packing: low 5 bits = object ID, high bits = rotation in 360/2^10 deg/unit.
    /// </summary>
    public static class HardwareObjectId
    {
        /// <summary>
        /// These are compared against the low 5 bits of the packed AzimuthOrientation; 17, 18 and
        /// 20 are the ids IsHardwareEraserToolObjectId treats as erasers.
        /// </summary>
        public const byte Finger = 0;
        public const byte SmallPen = 1;
        public const byte LargePen = 2;
        public const byte Palm = 17;
        public const byte Rectangle = 18;
        public const byte Circle = 20;
    }

    /// <summary>True when the packed ID should use touch eraser hardware (palm, rectangle or circle).</summary>
    public static bool IsHardwareEraserToolObjectId(byte objectIdLow5) =>
        objectIdLow5 is HardwareObjectId.Rectangle or HardwareObjectId.Circle or HardwareObjectId.Palm;

    /// <summary>
    /// Succeeds only for the rectangle id with both raw sides at least 1. Out values already
    /// filled, such as rotation, are left in place when a later check fails.
    /// </summary>
    public static bool TryGetRectangleEraserContact(StylusPoint point, out double width, out double height, out double rotationDegrees)
    {
        width = height = rotationDegrees = 0;
        if (!TryParseHardwareAzimuthPacked(point, out var id, out rotationDegrees))
            return false;
        if (id != HardwareObjectId.Rectangle)
            return false;
        if (!TryGetContactWidthHeight(point, out width, out height))
            return false;
        if (width < 1 || height < 1)
            return false;
        return true;
    }

    public static bool TryGetRectangleEraserContact(StylusPointCollection? points, out double width, out double height, out double rotationDegrees)
    {
        width = height = rotationDegrees = 0;
        if (points == null || points.Count == 0)
            return false;
        return TryGetRectangleEraserContact(points[0], out width, out height, out rotationDegrees);
    }

    public static bool TryGetCircleEraserContact(StylusPoint point, out double diameterRawMax)
    {
        diameterRawMax = 0;
        if (!TryParseHardwareAzimuthPacked(point, out var id, out _))
            return false;
        if (id != HardwareObjectId.Circle)
            return false;
        // The larger raw side is doubled, so width 30 and height 40 give 80; a larger side below 1
        // rejects the contact.
        if (!TryGetContactDiameterMaxSide(point, out var radiusRaw) || radiusRaw < 1)
            return false;
        diameterRawMax = radiusRaw * 2;
        return true;
    }

    public static bool TryGetCircleEraserContact(StylusPointCollection? points, out double diameterRawMax)
    {
        diameterRawMax = 0;
        if (points == null || points.Count == 0)
            return false;
        return TryGetCircleEraserContact(points[0], out diameterRawMax);
    }

    /// <summary>
    /// Raw <b>Width</b> and <b>Height</b> of the sample.
    /// Returns false unless the driver exposes at least one as extended properties.
    /// </summary>
    public static bool TryGetContactWidthHeight(StylusPoint point, out double width, out double height)
    {
        width = height = 0;
        var desc = point.Description;
        if (desc == null)
            return false;

        var hasW = desc.HasProperty(StylusPointProperties.Width);
        var hasH = desc.HasProperty(StylusPointProperties.Height);
        // A missing side reads as 0, so a point with only Width 25 yields (25, 0) and still
        // succeeds.
        if (!hasW && !hasH)
            return false;

        width = hasW ? point.GetPropertyValue(StylusPointProperties.Width) : 0;
        height = hasH ? point.GetPropertyValue(StylusPointProperties.Height) : 0;
        return true;
    }

    public static bool TryGetContactDiameterMaxSide(IReadOnlyList<StylusPoint>? points, out double diameter)
    {
        diameter = 0;
        if (points == null || points.Count < 1)
            return false;
        return TryGetContactDiameterMaxSide(points[0], out diameter);
    }

    /// <summary>First-point <b>Width</b> / <b>Height</b> overload for <see cref="StylusPointCollection"/> callers.</summary>
    public static bool TryGetContactDiameterMaxSide(StylusPointCollection? points, out double maxSide)
    {
        maxSide = 0;
        if (points == null || points.Count == 0)
            return false;
        return TryGetContactDiameterMaxSide(points[0], out maxSide);
    }

    /// <inheritdoc cref="TryGetContactDiameterMaxSide(IReadOnlyList{StylusPoint}?, out double)"/>
    public static bool TryGetContactDiameterMaxSide(StylusPoint point, out double maxSide)
    {
        if (!TryGetContactWidthHeight(point, out var w, out var h))
        {
            maxSide = 0;
            return false;
        }

        // Because a missing side is 0, the result is whichever side the driver reports.
        maxSide = Math.Max(w, h);
        return true;
    }

    public static bool TryParseHardwareAzimuthPacked(StylusPoint point, out byte objectIdLow5, out double rotationDegrees)
    {
        objectIdLow5 = 0;
        rotationDegrees = 0;
        if (!point.HasProperty(StylusPointProperties.AzimuthOrientation))
            return false;
        // Only the low 16 bits are kept as a signed short; unchecked makes the narrowing wrap
        // instead of throwing in a checked context.
        var packed = unchecked((short)point.GetPropertyValue(StylusPointProperties.AzimuthOrientation));
        // The low 5 bits give the id. Rotation is the signed value shifted right by 6, read as
        // ushort, scaled by 360/1024 and negated. For example, packed 0x0042 yields id 2 and
        // rotation −0.3515625.
        objectIdLow5 = (byte)((byte)packed & 0x1F);
        // Protocol uses 10-bit rotation units for 360 degrees.
        rotationDegrees = -((ushort)(packed >> 6) * 360.0 / 1024);
        return true;
    }

    public static bool IsHardwareSmallOrLargePenId(byte objectIdLow5) =>
        objectIdLow5 is HardwareObjectId.SmallPen or HardwareObjectId.LargePen;

    /// <summary>
    /// Finger (0) counts as a large pen; every other id, including the eraser ids, maps to None.
    /// </summary>
    public static StylusHardwarePenKind PenKindFromHardwareObjectId(byte objectIdLow5) => objectIdLow5 switch
    {
        HardwareObjectId.Finger => StylusHardwarePenKind.LargePen,
        HardwareObjectId.SmallPen => StylusHardwarePenKind.SmallPen,
        HardwareObjectId.LargePen => StylusHardwarePenKind.LargePen,
        _ => StylusHardwarePenKind.None,
    };

    public static bool TryGetHardwarePenKind(StylusPoint point, out StylusHardwarePenKind penKind, out double rotationDegrees)
    {
        penKind = StylusHardwarePenKind.None;
        rotationDegrees = 0;
        if (!TryParseHardwareAzimuthPacked(point, out var id, out rotationDegrees))
            return false;
        penKind = PenKindFromHardwareObjectId(id);
        // Eraser and unknown ids still parse, but the method returns false with None.
        return penKind != StylusHardwarePenKind.None;
    }

    public static bool TryGetHardwarePenKind(IReadOnlyList<StylusPoint>? points, out StylusHardwarePenKind penKind, out double rotationDegrees)
    {
        penKind = StylusHardwarePenKind.None;
        rotationDegrees = 0;
        if (points == null || points.Count < 1)
            return false;
        return TryGetHardwarePenKind(points[0], out penKind, out rotationDegrees);
    }
}
